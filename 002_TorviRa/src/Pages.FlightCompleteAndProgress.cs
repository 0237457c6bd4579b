using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.Json;
using TorviRa.Core;

namespace TorviRa;

/// <summary>
/// The pages above the flight screen: Home, Dispatch, Ratings, Rank and promotion,
/// App settings, Free flight and Sign in.
/// </summary>
public sealed partial class Pages
{
    /// <summary>What a pilot sees when a flight is complete.</summary>
    public UIElement FlightCompleteView(string flight, string from, string to,
        string toName, FinishResult result, FlightReportInfo report,
        PilotRating rating, int flightId, Action fullReport)
    {
        // Only the exact status "accepted" counts as done. Any other value, including an unknown
        // one, is shown as waiting for staff.
        bool accepted = result.Status == "accepted";

        StackPanel panel = new();
        panel.Children.Add(new TextBlock
        {
            Text = $"{(accepted ? "FLIGHT COMPLETE" : "FLIGHT SENT")}, {flight}",
            Style = (Style)Application.Current.FindResource("Eyebrow"),
        });
        // The big heading is the outcome: a check ride is a pass or not, a result
        // other than "accepted" needs staff, and anything else is a welcome back.
        TextBlock headline = Ui.Title(result.Check != null && result.Check.Result != "passed"
            ? "Check ride not passed"
            : accepted
                ? (toName == "" ? "Welcome back" : $"Welcome to {toName}")
                : "Staff need to check this flight");
        headline.FontSize = 30;
        headline.Margin = new(0, 0, 0, 14);
        panel.Children.Add(headline);

        // The grade leads the report: it's the number the whole flight is about, so it
        // sits beside the landing figures it's based on rather than in a row of badges.
        StackPanel grade = new() { HorizontalAlignment = HorizontalAlignment.Center };
        // The score is a percentage, so it is scaled to a fraction for the dial: a score of 87
        // draws 0.87 of it. With no grade, a dash and an empty dial keep the card's layout the
        // same.
        grade.Children.Add(report?.Grade is { } earned
            ? Ui.Grade(earned.Letter, earned.Score / 100.0, 176, 66)
            : Ui.Grade("–", 0, 176, 66));
        TextBlock gradeLabel = Ui.Text(report?.Grade is { } g ? $"{g.Score}%, flight grade" : "No grade for this flight", true);
        gradeLabel.TextAlignment = TextAlignment.Center;
        gradeLabel.Margin = new(0, 10, 0, 0);
        grade.Children.Add(gradeLabel);

        StackPanel facts = new();
        if (from != "")
        {
            TextBlock route = Ui.Title($"{from} to {to}");
            route.FontSize = 28;
            facts.Children.Add(route);
        }
        // The landing is the report's subject, so its figures sit where the records
        // did before them, in one same-width grid.
        if (report?.Landing is { } block)
        {
            facts.Children.Add(Ui.Spread(16, null,
                Ui.Fact("Landing rate", block.Fpm is { } f ? $"{f}" : "–", "fpm", 26),
                Ui.Fact("Airspeed", block.Ias is { } ias ? $"{ias}" : "–", "kt", 26),
                Ui.Fact("Bank", block.Bank is { } bank ? $"{bank:0.0}°" : "–", null, 26),
                Ui.Fact("Bounces", block.Bounces.ToString(), null, 26)));
        }
        // Procedure misses and punctuality belong to the same report, so they take a
        // row under the landing rather than a figure of their own.
        int? missed = report?.Procedures?.Checks.Count(c => !c.Ok);
        List<string> timing = [];
        if (result.DepartureMinutes is { } departure)
        {
            timing.Add($"Departed {FlightTiming.Describe(departure)}");
        }
        if (result.ArrivalMinutes is { } arrival)
        {
            // The arrival half starts lower case when it follows the departure, so the two read as
            // one phrase: "Departed early, arrived on time".
            timing.Add($"{(timing.Count == 0 ? "Arrived " : "arrived ")}{FlightTiming.Describe(arrival)}");
        }
        List<UIElement> outcomes =
        [
            Ui.Fact("Procedures",
                report?.Procedures == null ? "Not scored"
                : missed == 0 ? "All kept"
                : $"{missed} missed", null, 17),
            Ui.Fact("On time", timing.Count == 0 ? "Not timed" : string.Join(", ", timing), null, 17),
            Ui.Fact("Overall rating", rating == null ? "–"
                : $"{rating.Letter}. {FlightProgress.RatingChange(result.RatingBefore, rating.Score)}", null, 17),
        ];
        // WrapPanel sizes its items against the panel's own width, which this card
        // doesn't have until it's laid out, so its own wrapping renders nothing. A grid
        // of same-width columns sets those widths itself each measure, so they settle.
        foreach (StackPanel line in outcomes.OfType<StackPanel>())
        {
            // Each fact holds its label and value in nested StackPanels, so the TextBlocks are two
            // levels down. The value panel below is taken as the fact's second child and cast, so
            // Ui.Fact must keep that shape or the cast throws.
            foreach (TextBlock label in line.Children.OfType<StackPanel>().SelectMany(l => l.Children.OfType<TextBlock>()))
            {
                label.TextWrapping = TextWrapping.Wrap;
                label.FontFamily = (FontFamily)Application.Current.FindResource("Body");
                label.FontWeight = FontWeights.SemiBold;
            }
            ((StackPanel)line.Children[1]).Orientation = Orientation.Vertical;
        }
        Grid outcomeRows = Ui.Spread(16, null, [.. outcomes]);
        outcomeRows.Margin = new(0, 18, 0, 0);
        facts.Children.Add(outcomeRows);

        List<string> lines = [];
        if (accepted)
        {
            lines.Add("Your hours have been added.");
        }
        // The rank a pilot has been promoted to: shown here rather than leaving them
        // to find it out in the logbook.
        if (result.Rank is { } rank)
        {
            lines.Add($"You've reached the hours for {rank}. Choose on Home whether to move up or stay where you are.");
        }
        // A check ride's outcome is the heading's subject, but its failure lines are
        // the part that applies to this screen specifically.
        if (result.Check is { } outcome)
        {
            lines.Add(outcome.Result == "passed"
                ? $"Check ride passed. You're now rated on the {outcome.Type}!"
                : $"You aren't rated on the {outcome.Type} yet, but you can try again. {string.Join(" ", outcome.Failures ?? [])}");
        }
        if (!accepted)
        {
            lines.Add(string.Join(" ", result.Problems ?? []));
            lines.Add("The grade counts once staff accept the flight.");
        }
        TextBlock note = Ui.Text(string.Join(" ", lines), false, true);
        note.Margin = new(0, 18, 0, 0);
        facts.Children.Add(note);

        Border card = Ui.Card(Ui.Spread(32, [-200, 1], grade, facts));
        card.Padding = new(28, 24, 28, 24);
        panel.Children.Add(card);
        // A check ride's outcome belongs with how it landed, which the card above
        // already covers, so it gets no forward links of its own.
        panel.Children.Add(Ui.Row(
            Ui.Button("Book your next leg", () => _host.Show("dispatch"), "Pill"),
            Ui.Button("Full report", fullReport, "Ghost"),
            Ui.Button("View flight on the map", () =>
                _host.OpenSite($"/airline/flights/{flightId}"), "Ghost")));
        return panel;
    }

    /// <summary>The card telling a pilot what to do next, whatever stage they're at.</summary>
    private Border NextStepCard()
    {
        // A booking may already be waiting, even for a pilot with no flight yet.
        BookingInfo booking = _host.Me?.Booking;
        string at = _host.Me?.Pilot?.At;
        string title, detail;
        UIElement[] actions;
        switch (_host.Step)
        {
            case HomeStep.FindFlight:
                if (_host.Me?.Pilot?.Ratings == 0)
                {
                    (title, detail, actions) = ("Fly your first check ride", "Every aircraft needs a type rating, so your first flight is a check ride. You're at " + at + ". Pick an aircraft your rank can fly and book a leg.", [Ui.Button("Go to Dispatch", () => _host.Show("dispatch"), "Pill"), Ui.Button("Ratings", () => _host.Show("ratings"), "Ghost")]);
                }
                else
                {
                    (title, detail, actions) = ("Find your next flight", "You're at " + at + ". Pick an aircraft and book a leg.", [Ui.Button("Go to Dispatch", () => _host.Show("dispatch"), "Pill")]);
                }
                break;
            // This guarded case must stay above the plain PlanFlight and LoadSim cases. Otherwise
            // a free flight would get the planner or sim card. These booking steps read booking
            // without a null check, so they rely on a booking being present.
            case HomeStep.PlanFlight or HomeStep.LoadSim when booking.IsFree:
                (title, detail, actions) = ("Free flight " + booking.Flight, $"Load into the sim at {booking.From} in your {booking.TypeName}, then start tracking on the Flight screen.", [
                    Ui.Button("Go to Flight", () => _host.Show("flight"), "Pill"),
                    Ui.Button("Free flight", () => _host.Show("free"), "Ghost")]);
                break;
            case HomeStep.PlanFlight:
                (title, detail, actions) = ("Plan " + booking.Flight, "A plan's optional: you can track the flight without one.", [
                    Ui.Button("Plan in SimBrief", () => _host.OpenPlanner(booking), "Pill"),
                    Ui.Button("Skip to Flight", () => _host.Show("flight"), "Ghost"),
                    Ui.Button("Your booking", () => _host.Show("dispatch"), "Ghost")]);
                break;
            case HomeStep.LoadSim:
                (title, detail, actions) = ("Start the sim for " + booking.Flight, $"Load into your flight at {booking.From} in a {booking.TypeName}. The add-on connects by itself.", [
                    Ui.Button("Your booking", () => _host.Show("dispatch"), "Ghost"),
                    Ui.Button("Check the add-on", () => _host.Show("settings"), "Ghost")]);
                break;
            case HomeStep.StartTracking:
                (title, detail, actions) = ("Ready to track " + booking.Flight, "The sim's connected. Start tracking on the ground at " + booking.From + ".", [Ui.Button("Go to Flight", () => _host.Show("flight"), "Pill")]);
                break;
            // Tracking and the default card use booking?., so a missing booking only leaves the
            // flight name blank instead of throwing.
            case HomeStep.Tracking:
                (title, detail, actions) = ("Recording " + booking?.Flight, "It finishes by itself once you've parked.", [Ui.Button("Live details", () => _host.Show("flight"), "Pill")]);
                break;
            // Every step not listed above, AwaitingReview included, falls here as "with staff".
            default:
                (title, detail, actions) = (
                    booking?.Flight + " is with staff",
                    "Your hours count once it's accepted. You'll get an alert.",
                    [Ui.Button("Your booking", () => _host.Show("dispatch"), "Ghost")]);
                break;
        }

        // A check ride is pass-or-fail, so name it: it reads the same in Dispatch
        // and in the sim, and the note carries on until the flight goes to staff.
        if (booking != null && _host.Step != HomeStep.AwaitingReview)
        {
            // A kind other than check or ferry adds nothing, so the detail stays as the step wrote
            // it.
            detail += booking.Kind switch
            {
                "check" => $" This is your check ride: fly a {booking.TypeName} in the sim, with the tracker on. {booking.Limits}",
                "ferry" => " This is a ferry flight, taking the aircraft for its maintenance check.",
                _ => "",
            };
        }

        StackPanel panel = new();
        panel.Children.Add(new TextBlock
        {
            Text = "NEXT STEP: " + title.ToUpperInvariant(),
            Style = (Style)Application.Current.FindResource("Eyebrow"),
            Margin = new(0, 0, 0, 6)
        });
        // A booking's waiting, so the card shows what it is and picks up the route
        // arc.
        if (booking != null)
        {
            TextBlock route = Ui.Title(booking.From + " to " + booking.To);
            route.FontSize = 36;
            route.Margin = new(0, 0, 0, 6);
            panel.Children.Add(route);
            TextBlock facts = Ui.Text($"{booking.Flight} in {booking.Aircraft}, {booking.TypeName}. {booking.DistanceNm:N0} nm, about {Ui.Time(booking.Estimate)}."
                + (booking.DepartsUtc == "" ? "" : " Departing " + booking.DepartsUtc + " UTC."), false, true);
            panel.Children.Add(facts);
        }
        else
        {
            panel.Children.Add(Ui.SubTitle(title));
        }
        TextBlock description = Ui.Text(detail);
        description.Margin = new(0, 0, 0, 14);
        panel.Children.Add(description);
        panel.Children.Add(Ui.Row(actions));

        Border card;
        if (booking != null)
        {
            // The arc's width of 270 matches the fixed column given to it in the spread below.
            RouteArc arc = new() { Width = 270, Height = 110, VerticalAlignment = VerticalAlignment.Center, Progress = 0 };
            card = Ui.Card(Ui.Spread(24, [1, -270], panel, arc));
        }
        else
        {
            // Without a booking there is no route to draw, so the card has no arc column.
            card = Ui.Card(panel);
        }
        card.Padding = new(24, 20, 24, 16);
        return card;
    }

    private static IEnumerable<UIElement> Progress(PilotRecord p)
    {
        if (p.NextRank == null)
        {
            yield return Ui.Text("The top rank in the airline.");
        }
        else
        {
            // The hours left are clamped at zero, so a pilot past the threshold never sees a
            // negative count. For example, 1480 hours against 1500 gives 20.0 to go.
            double left = Math.Max(0, p.NextRank.MinHours - p.Hours);
            yield return Ui.Text(p.Hours >= p.NextRank.MinHours ? $"You have the hours for {p.NextRank.Name} ({p.NextRank.MinHours:N0} hours). Moving up is your choice." : $"{left:N1} hours to go until {p.NextRank.Name} ({p.NextRank.MinHours:N0} hours).");
            // A threshold of zero or less would divide by zero, so the meter is shown full
            // instead. Past the threshold the ratio goes above 1.
            yield return Ui.Meter(p.NextRank.MinHours <= 0 ? 1 : p.Hours / p.NextRank.MinHours);
        }
    }

    /// <summary>
    /// The offer of moving up a rank and, once it's reached, becoming a
    /// Senior Captain. On Home it asks once; the Ratings screen keeps an open offer
    /// and shows the senior goal while it's still being worked toward.
    /// </summary>
    private List<UIElement> ProgressChoices(Progression g, double hours, bool home)
    {
        List<UIElement> items = [];
        // On Home, a declined offer is not asked again. Ratings still shows it so the pilot can
        // move up later.
        if (g.Offer is { } offer && !(home && g.OfferDeclined))
        {
            items.Add(Ui.SubTitle(home ? $"You can move up to {offer.Name}" : $"Move up to {offer.Name}"));
            items.Add(Ui.Text($"You have the hours for it. It lets you fly Group {offer.Group} aircraft once you're rated"
                + (offer.Captain ? ", and as a Captain you can invite co-pilots into your cockpit." : ".")
                + " Or stay where you are: you can move up later from Ratings."));
            Button moveUp = Ui.Button("Move up", () =>
            {
                // Moving up can't be undone by the pilot, so it is confirmed first. "Not yet" does
                // nothing.
                if (Dialog.Confirm(_host.Owner, "Move up", $"Move up to {offer.Name}? You can't move back down yourself.", "Move up", "Not yet"))
                {
                    // The last argument names the page Act returns to, so the choice reloads the
                    // screen it was made on.
                    Act(() => _host.Api.RankChoiceAsync("up"), $"You're now {offer.Name}.", home ? "home" : "ratings");
                }
            }, "Small");
            // Once declined, the "stay" button is dropped. Choosing "stay" again would change
            // nothing.
            items.Add(g.OfferDeclined
                ? Ui.Row(moveUp)
                : Ui.Row(moveUp, Ui.Button("Stay where I am", () => Act(() => _host.Api.RankChoiceAsync("stay"), "You're staying where you are. You can move up any time from Ratings.", home ? "home" : "ratings"), "SmallGhost")));
        }

        // The senior title is still a choice when the captain rank is reached: the
        // pilot has a Captain's full privileges, and the title just names the hours.
        if (g.Senior is { } senior && (!home || (!g.SeniorDeclined && senior.Reached)))
        {
            TextBlock title = Ui.SubTitle(senior.Reached ? $"You can become {senior.Title}" : senior.Title);
            if (items.Count > 0)
            {
                // The extra top margin separates the senior section only when a rank offer sits
                // above it. Alone, it keeps its own margin.
                title.Margin = new(0, 16, 0, title.Margin.Bottom);
            }
            items.Add(title);
            if (senior.Reached)
            {
                items.Add(Ui.Text($"You've flown double the hours of {senior.MeasuredBy}. You'd stay in your group, flying the same aircraft, with the senior title. Moving up later ends it."));
                Button become = Ui.Button($"Become {senior.Title}", () => Act(() => _host.Api.RankChoiceAsync("senior"), $"You're now {senior.Title}.", home ? "home" : "ratings"), "Small");
                items.Add(g.SeniorDeclined
                    ? Ui.Row(become)
                    : Ui.Row(become, Ui.Button("Not now", () => Act(() => _host.Api.RankChoiceAsync("senior_stay"), "No problem. You can take it any time from Ratings.", home ? "home" : "ratings"), "SmallGhost")));
            }
            else
            {
                // The hours to go are clamped at zero in the same way as for rank progress.
                items.Add(Ui.Text($"If you'd rather stay a Captain in your group, you can earn this with {senior.Hours:N0} hours, double those of {senior.MeasuredBy}. {Math.Max(0, senior.Hours - hours):N1} hours to go.", true));
                // A senior target of zero or less shows a full meter instead of dividing by zero.
                items.Add(Ui.Meter(senior.Hours <= 0 ? 1 : hours / senior.Hours));
            }
        }
        return items;
    }

    /// <summary>A pilot's public logbook: their ratings, check rides and recent flights.</summary>
    public async Task<UIElement> LogbookAsync(int id)
    {
        // The record is used without a null check, so PilotAsync is expected to return a pilot or
        // throw.
        PilotRecord p = await _host.Api.PilotAsync(id);
        StackPanel panel = new();
        panel.Children.Add(Ui.Title("Logbook"));
        panel.Children.Add(Ui.Text($"{p.Callsign}, {p.Rank}. Home hub {p.Hub}, now at {p.At}, {p.Hours:N1} hours.", false, true));
        panel.Children.Add(Ui.Text(p.Rating == null ? "No overall rating yet. It starts with your first tracked flight." : RatingLine(p.Rating), p.Rating == null));
        panel.Children.Add(LogbookCard(p));
        // The free-flight card is added only when FreeLogbookCard returns one. A null result
        // leaves it out.
        if (FreeLogbookCard(p) is { } free)
        {
            panel.Children.Add(free);
        }
        return panel;
    }
}
