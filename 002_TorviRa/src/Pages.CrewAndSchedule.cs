/*
 * Builds the Co-pilots, co-pilot profile and Schedule pages as WPF StackPanels of cards. Each page
 * method awaits one call on _host.Api and then lays out cards from the result using the Ui
 * helpers. Buttons hand an API call, a message (or null) and a page key ("copilots" or "schedule")
 * to Act. ScheduleAsync picks one state card: ScheduleCard for a running schedule, a message, or
 * ScheduleBuilderAsync. LegProgress turns each leg's status into the text for the last column of
 * the schedule table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using TorviRa.Core;

namespace TorviRa;

public sealed partial class Pages
{
    /// <summary>
    /// Fetches crew state once, then adds cards in a fixed order: seat, incoming invites, incoming
    /// requests, the booked flight with outgoing invites, the roster, the add form and the safety
    /// notes.
    /// </summary>
    public async Task<UIElement> CoPilotsAsync()
    {
        var c = await _host.Api.CrewAsync();

        var page = new StackPanel();
        page.Children.Add(Ui.Title("Co-pilots"));

        if (c.Seat is { } s)
            page.Children.Add(SeatCard(s));

        foreach (var invite in c.InvitesIn)
        {
            // Only the exact string "shared" means a shared cockpit. Any other mode, including
            // "formation", is shown and handled as flying alongside.
            var shared = invite.Mode == "shared";
            var body = new List<UIElement>
            {
                Ui.SubTitle($"{invite.Callsign} invited you to {(shared ? "share their cockpit" : "fly alongside them")}"),
                Ui.Text($"{invite.Flight}, {invite.From} to {invite.To}, {invite.Type}{(invite.DepartsUtc != "" ? $", leaving at {invite.DepartsUtc}Z" : "")}."),
                Ui.Text(shared
                    ? $"{invite.Callsign} is PIC. You'll need your own add-on and app running, and you'll get the same hours and grade."
                    : "You'll fly your own aircraft on the same leg, with your own booking, hours and grade.", muted: true),
            };

            // Declared inside the loop, so each invite card has its own variable, and the chip and
            // Accept lambdas all capture it. It starts as the first aircraft's Id, matching the
            // chip built with i == 0 as selected, and each chip click overwrites it. With aircraft
            // Ids 7 and 9, Accept sends 7 unless the second chip was clicked, which sends 9. For
            // shared invites it stays 0.
            var aircraftId = 0;
            if (!shared)
            {
                if (invite.Aircraft.Count == 0)
                    body.Add(Ui.Text($"You have no aircraft available at your airport. You need to be at {invite.From}, with an aircraft you're rated on.", muted: true));
                else
                {
                    aircraftId = invite.Aircraft[0].Id;
                    // The chip group key is built from the invite Id, so each invite card's chips
                    // get a separate key.
                    body.Add(Ui.Row([.. invite.Aircraft.Select((a, i) => 
                        Ui.Chip($"{a.Registration}, {a.Type}", $"invite{invite.Id}", i == 0, () => aircraftId = a.Id))]));
                }
            }

            var answers = new List<UIElement>();

            // Accept appears only if it can succeed from here: always for a shared cockpit, and
            // for flying alongside only when at least one aircraft was offered. Otherwise the card
            // shows just the no-aircraft note and Decline.
            if (shared || invite.Aircraft.Count > 0)
                answers.Add(Ui.Button("Accept", () => Act(() => _host.Api.CrewAnswerInviteAsync(invite.Id, true, aircraftId), "You're on that flight.", "copilots"), "Small"));

            // A decline never carries an aircraft, so 0 is sent whatever chip is selected.
            answers.Add(Ui.Button("Decline", () => Act(() => _host.Api.CrewAnswerInviteAsync(invite.Id, false, 0), null, "copilots"), "SmallGhost"));

            body.Add(Ui.Row([.. answers]));
            page.Children.Add(Ui.Card([.. body]));
        }

        foreach (var request in c.RequestsIn)
            page.Children.Add(Ui.Card(
                Ui.SubTitle($"{request.Callsign} wants to add you as a co-pilot"),
                Ui.Row(
                    Ui.Button("Accept", () => Act(() => _host.Api.CrewAnswerRequestAsync(request.Id, true), "Co-pilot added.", "copilots"), "Small"),
                    Ui.Button("Decline", () => Act(() => _host.Api.CrewAnswerRequestAsync(request.Id, false), null, "copilots"), "SmallGhost")),
                Ui.Text("They won't be told if you decline.", muted: true)));

        var b = c.Booking;
        if (b is not null)
        {
            var card = new List<UIElement>
            {
                Ui.SubTitle($"Your flight: {b.Flight}, {b.From} to {b.To}, {b.Type}"),
            };

            if (c.InviteProblem is { } problem)
                card.Add(Ui.Text(problem, muted: true));

            // The empty-list hint is left out when InviteProblem is set, so the problem text takes
            // its place and not both show.
            if (c.InvitesOut.Count == 0 && c.InviteProblem is null)
                card.Add(Ui.Text("No one invited yet. Invite your co-pilots from the list below.", muted: true));

            foreach (var invite in c.InvitesOut)
            {
                var label = Ui.Text($"{invite.Callsign}, {(invite.Mode == "shared" ? "shared cockpit" : "flying alongside")}: {(invite.Status == "accepted" ? "coming" : "waiting for an answer")}");
                label.Margin = new Thickness(0, 0, 14, 0);
                label.VerticalAlignment = VerticalAlignment.Center;

                card.Add(Ui.Row(label, Ui.Button("Call off", () => Act(() => _host.Api.CrewEndInviteAsync(invite.Id), null, "copilots"), "SmallGhost")));
            }
            page.Children.Add(Ui.Card([.. card]));
        }

        var roster = new List<UIElement> { Ui.SubTitle("Your co-pilots") };
        if (c.Copilots.Count == 0) roster.Add(Ui.Text("None yet.", muted: true));

        // Invite buttons need a booking and no invite problem. committed holds every pilot with an
        // outgoing invite, whether accepted or still waiting. A co-pilot in that set gets no
        // invite buttons, so the same pilot can't be invited twice.
        var canInvite = c.Booking is not null && c.InviteProblem is null;
        var committed = c.InvitesOut.Select(i => i.PilotId).ToHashSet();

        foreach (var other in c.Copilots)
        {
            var who = Ui.Link(other.Name is { } name ? $"{other.Callsign}, {name}" : other.Callsign,
                () => _host.ShowCoPilot(other.Id));
            who.Margin = new Thickness(0, 0, 14, 0);
            who.VerticalAlignment = VerticalAlignment.Center;

            var buttons = new List<UIElement> { who };
            if (canInvite && !committed.Contains(other.Id))
            {
                // A shared cockpit is one person's seat, so only a Captain can
                // offer one. Anyone can fly alongside.
                if (c.CanShareCockpit)
                    buttons.Add(Ui.Button("Share cockpit", () => Act(() => _host.Api.CrewInviteAsync(other.Id, "shared"), "Invitation sent.", "copilots"), "Small"));

                buttons.Add(Ui.Button("Fly alongside", () => Act(() => _host.Api.CrewInviteAsync(other.Id, "formation"), "Invitation sent.", "copilots"), "Small"));
            }
            roster.Add(Ui.Row([.. buttons]));
        }

        // Only shown when the roster actually offers invite buttons, so the Captain-only note
        // explains why "Share cockpit" is missing.
        if (canInvite && c.Copilots.Count > 0 && !c.CanShareCockpit)
            roster.Add(Ui.Text("Only Captains can invite a co-pilot to share their cockpit. You can still be invited into a Captain's cockpit, and invite co-pilots to fly alongside you.", muted: true));

        // Not shown while Seat is set, since then the user sits in another pilot's cockpit and has
        // no booking of their own to invite to.
        if (c.Booking is null && c.Copilots.Count > 0 && c.Seat is null)
            roster.Add(Ui.Text("Book a flight in Dispatch to invite them.", muted: true));

        page.Children.Add(Ui.Card([.. roster]));

        // Field returns the labelled element to place and the text box inside it. box.Text is read
        // when Send request is clicked, not when the page is built.
        var (field, box) = Ui.Field("Their callsign", "", 12, null);

        var adding = new List<UIElement>
        {
            Ui.SubTitle("Add a co-pilot"),
            field,
            Ui.Row(Ui.Button("Send request", () => Act(() => _host.Api.CrewRequestAsync(box.Text), "Request sent.", "copilots"), "Small")),
        };

        // RequestsOut is joined with commas, so two pending requests read "Asked: A, B".
        if (c.RequestsOut.Count > 0)
            adding.Add(Ui.Text($"Asked: {string.Join(", ", c.RequestsOut)}", muted: true));

        // Which sentence appears depends on CanReceive, the user's own Settings choice about
        // requests from other pilots.
        adding.Add(Ui.Text(c.CanReceive
            ? "They'll need to accept. You can turn off requests from other pilots in Settings."
            : "Other pilots can't send you requests, so you always choose who to add.", muted: true));

        page.Children.Add(Ui.Card([.. adding]));

        page.Children.Add(Ui.Card(
            Ui.Text("A shared cockpit needs one aircraft, flown by you both using your sim's own shared cockpit feature or a third-party add-on. In both cases, you need to be at the departure airport. Check rides are flown solo.", muted: true),
            Ui.Text("If another pilot makes you uncomfortable, remove them and tell us.", muted: true),
            Ui.Link("Report a problem", () => _host.OpenSite("/report-problem"))));

        return page;
    }

    /// <summary>
    /// Loads one co-pilot's profile by id and shows only what that pilot shares, plus the remove
    /// and report actions.
    /// </summary>
    public async Task<UIElement> CoPilotProfileAsync(int id)
    {
        var profile = await _host.Api.CoPilotProfileAsync(id);

        var page = new StackPanel();
        page.Children.Add(Ui.Row(Ui.Button("Back to co-pilots", () => _host.Show("copilots"), "SmallGhost")));
        page.Children.Add(Ui.Title(profile.Name is { } name ? $"{profile.Callsign}, {name}" : profile.Callsign));

        var facts = new List<UIElement>();
        // Each fact is optional and is skipped when null. The facts card is left out entirely when
        // none are present.
        if (profile.Rank is { } rank) facts.Add(Ui.Fact("Rank", rank));
        if (profile.Group is { } grp) facts.Add(Ui.Fact("Group", grp.ToString()));
        if (profile.Grade is { } grade) facts.Add(Ui.Fact("Overall grade", grade));
        // "N1" gives one decimal place with group separators, so 1234.56 hours shows as 1,234.6 in
        // an English culture.
        if (profile.Hours is { } hours) facts.Add(Ui.Fact("Hours", hours.ToString("N1")));
        if (profile.At is { } at) facts.Add(Ui.Fact("Now at", at));

        if (facts.Count > 0)
            page.Children.Add(Ui.Card(Ui.Spread(16, null, [.. facts])));

        // Matches only a non-null list with at least one entry. An empty list adds no table.
        if (profile.Flights is { Count: > 0 } flights)
            page.Children.Add(Ui.Card(
                Ui.SubTitle("Last 5 flights"),
                Ui.Table(["Date", "Flight", "Route", "Aircraft", "Time"],
                    [.. flights.Select(f => (object[])[
                        DateTime.Parse(f.FlownOn, System.Globalization.CultureInfo.InvariantCulture).ToString("d MMM yyyy"),
                        f.Flight, $"{f.From} to {f.To}", f.Type, Ui.Time(f.Minutes)
                    ])],
                    2, 2, 3, 2, 2)));

        // The nothing-shared message checks for a null Flights, not an empty list. A profile with
        // no facts and an empty list shows neither the table nor this message.
        if (facts.Count == 0 && profile.Flights is null)
            page.Children.Add(Ui.Card(Ui.Text($"{profile.Callsign} has chosen not to share anything with co-pilots.", muted: true)));


        // Either pilot can end it. It comes off both lists, and anything
        // either of you has arranged together ends as well.
        page.Children.Add(Ui.Card(
            Ui.SubTitle("Stop flying together"),
            Ui.Text("Removes you from each other's co-pilots and ends anything you've arranged together.", muted: true),
            Ui.Row(
                Ui.Button("Remove as co-pilot", () =>
                {
                    // Act runs only if the user confirms. Choosing "Keep" leaves everything as it
                    // was.
                    if (Dialog.Confirm(_host.Owner, "Remove co-pilot", $"Remove {profile.Callsign} from your co-pilots? Anything you've arranged together ends.", "Remove", "Keep", destructive: true))
                        Act(() => _host.Api.CrewRemoveAsync(profile.Id), "Removed.", "copilots");
                }, "SmallGhost")),
            Ui.Link("Report a problem", () => _host.OpenSite("/report-problem"))));

        return page;
    }

    /// <summary>
    /// Formats _scheduleAt with the invariant culture, so the separators and digits stay the same
    /// on every machine.
    /// </summary>
    string _scheduleStart => _scheduleAt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    public async Task<UIElement> ScheduleAsync()
    {
        var info = await _host.Api.ScheduleAsync();

        var page = new StackPanel();
        page.Children.Add(Ui.Title("Schedule"));

        // These branches are checked in order, and the first match wins. A running schedule beats
        // the busy message, which beats the no-aircraft message, and only then is the builder
        // shown. Past schedules are added after whichever card was chosen.
        if (info.Current is { } current)
        {
            page.Children.Add(ScheduleCard(current, info.GraceHours));
        }
        else if (info.Busy is { } busy)
        {
            // Nothing to plan around until the flight or run you're in is
            // settled.
            page.Children.Add(Ui.Card(Ui.Text(busy)));
        }
        else if (info.Aircraft.Count == 0)
        {
            // A schedule starts where you are, and none of your aircraft is
            // there, so there's nothing to plan for yet.
            page.Children.Add(Ui.Card(Ui.Text(
                $"There's no available aircraft you're rated on at {info.At}. A schedule starts where you are, so look in Dispatch for what's nearby.")));
        }
        else
        {
            // The builder adds its cards straight to page, so it must finish before the history
            // card is added below it.
            await ScheduleBuilderAsync(page, info);
        }

        if (info.History.Count > 0)
        {
            // The column weights 2, 1, 1, 1, 4 line up with the five headers. "Left on time" reads
            // as OnTime out of Timed legs.
            page.Children.Add(Ui.Card(
                Ui.SubTitle("Past schedules"),
                Ui.Table(["Started", "Aircraft", "Legs", "Left on time", "How it ended"],
                    [.. info.History.Select(h => (object[])[
                        h.Starts, h.Type, h.Legs.Count.ToString(), $"{h.OnTime} of {h.Timed}", h.StatusText
                    ])],
                    2, 1, 1, 1, 4)));
        }

        return page;
    }

    /// <summary>
    /// Shows the schedule in force: its times, any check notice, the table of legs, and a confirmed
    /// cancel button that reloads "schedule".
    /// </summary>
    Border ScheduleCard(ScheduleDetails s, int graceHours)
    {
        var card = new List<UIElement>
        {
            Ui.SubTitle($"{s.Aircraft} ({s.Type}), {s.Starts} to {s.Ends} UTC"),
            Ui.Text("These times are locked, and the aircraft is yours until the schedule ends. " +
                    "If you run late, later legs stay due at their set times, so use your ground time to catch up.", muted: true),
        };

        // The check notice is shown as a heading only when CheckDue is set.
        if (s.CheckDue is { } due)
            card.Add(Ui.Text(due, heading: true));

        // The first header is blank because that column holds the leg's Seq number. The seven
        // weights 1, 2, 3, 3, 3, 2, 4 match the seven headers.
        card.Add(Ui.Table(
            ["", "Flight", "Route", "Due off", "Due in", "On the ground before", "How it's going"],
            [.. s.Legs.Select(l => (object[])[
                l.Seq.ToString(),
                $"{l.Flight}{l.Kind switch { "ferry" => " (empty)", "recovery" => " (after diversion)", _ => "" }}",
                $"{l.From} to {l.To}, {l.DistanceNm:N0} nm",
                l.Departs,
                l.Arrives,
                l.Seq == 1 ? "" : $"{Ui.Time(l.GroundMinutes)}{(l.Interim ? ", interim maintenance" : "")}",
                LegProgress(l, graceHours),
            ])],
            1, 2, 3, 3, 3, 2, 4));

        card.Add(Ui.Row(Ui.Button("Cancel schedule", () =>
        {
            if (Dialog.Confirm(_host.Owner, "Cancel schedule",
                "Cancel the rest of this schedule? Your aircraft is freed for other pilots, and flights you've already flown still count.",
                "Cancel schedule", "Keep it", destructive: true))
                Act(() => _host.Api.ScheduleCancelAsync(), "Schedule cancelled.", "schedule");
        }, "SmallGhost")));

        return Ui.Card([.. card]);
    }

    /// <summary>
    /// The switch arms are tried from top to bottom, so for an open leg engineer readiness comes
    /// first, then interim maintenance, then excused lateness. An open leg 30 minutes late, not
    /// excused and with no ReadyAt or InterimUntil, gets the warning that ends the schedule after
    /// graceHours. An excused leg with zero lateness falls through to plain "Next". For flown legs
    /// the arrival timing is preferred over the departure timing, and any status not listed shows
    /// "Not flown".
    /// </summary>
    static string LegProgress(ScheduleLegRow l, int graceHours) => l.Status switch
    {
        "open" when l.ReadyAt is { } ready => $"Next, once engineers finish at {ready}",
        "open" when l.InterimUntil is { } until => $"Next, once maintenance ends at {until}",
        "open" when l.Excused && l.LateMinutes > 0 => $"Next, {Ui.Time(l.LateMinutes)} late after the diversion, which isn't held against you.",
        "open" when l.LateMinutes <= 0 => "Next",
        "open" => $"Next, {Ui.Time(l.LateMinutes)} late. Ends the schedule after {graceHours}h.",
        "waiting" when l.Excused => "Not timed, after the diversion",
        "cancelled" => "Cancelled by dispatch",
        "waiting" => "",
        "flown" when l.ArrivalMinutes is { } mins => $"Flown, arrived {TorviRa.Core.FlightTiming.Describe(mins)}",
        "flown" when l.DepartureMinutes is { } dep => $"Flown, left {TorviRa.Core.FlightTiming.Describe(dep)}",
        "flown" => "Flown",
        _ => "Not flown",
    };
}
