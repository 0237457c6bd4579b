/*
 * Builds the WPF home page of the pilot app and two of the cards it can show. HomeAsync fetches
 * the pilot record and the live map from `_host.Api`, and reads everything else from the state
 * cached in `_host.Me`. It stacks cards from top to bottom: a status title, optional alert,
 * diversion, enrolment, seat or next-step, guide, flown-map, schedule and crew cards, then a
 * three-card row with the rating, the summary and the last flight, and finally a line about who is
 * airborne. DiversionCard and SeatCard build cards whose buttons pass an API call, a success
 * message and a page name to Act.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Velopack;
using TorviRa.Core;

namespace TorviRa;

public sealed partial class Pages
{
    const string OverlayWarning = "Viewers may be able to match this flight to the public map and your pilot record.";

    int? _aircraftId;
    string _length = "short";
    TextBox _departure;

    string _scheduleDays = "3";
    bool _scheduleInterim = true;
    string _scheduleLength = "any";
    int _scheduleAircraft;
    DateTime _scheduleAt;
    DateTime _scheduleMonth;
    List<ScheduleDraftLeg> _scheduleDraft = new List<ScheduleDraftLeg>();
    SchedulePreview _schedulePreview;
    readonly HashSet<string> _ticked = new HashSet<string>();
    string _checklistType;
    ChecklistWindow _checklistWindow;
    readonly Dictionary<string, int> _checklistAt = new Dictionary<string, int>();
    bool _liveryBusy;
    FreeForm _freeDraft;
    bool _freeEditing;
    bool _freeMore;
    bool _freeAdding;

    public async Task<UIElement> HomeAsync()
    {
        // The pilot comes from cached state, but the record and the live map are awaited one after
        // the other before any element is built, so an exception from either call leaves HomeAsync
        // without a page.
        PilotInfo me = _host.Me.Pilot;
        PilotRecord record = await _host.Api.PilotAsync(me.Id);
        LiveMap live = await _host.Api.LiveMapAsync();
        StackPanel stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = "WELCOME BACK, " + me.Callsign, Style = (Style)Application.Current.FindResource("Eyebrow") });
        CrewSeat seat = _host.Me.Seat;
        // The checks run in order, so a crew seat wins over any step. For example, a co-pilot seat
        // with Step Tracking still reads "You're flying as co-pilot". Any step other than the
        // three named ones falls through to "Your next flight is ready".
        TextBlock title = Ui.Title(seat != null ? "You're flying as co-pilot"
            : _host.Step == HomeStep.Tracking ? "You're flying"
            : _host.Step == HomeStep.AwaitingReview ? "Your flight is with staff"
            : _host.Step == HomeStep.FindFlight ? "Where to next?" : "Your next flight is ready");
        title.FontSize = 30f;
        title.Margin = new Thickness(0, 0, 0, 14);
        stack.Children.Add(title);
        // AddOnAlertCard and GuideOffer can return null, and then nothing is added for them.
        Border addOnAlert = AddOnAlertCard();
        if (addOnAlert != null) { stack.Children.Add(addOnAlert); }
        DiversionPending diversion = _host.Me.Diversion;
        if (diversion != null) { stack.Children.Add(DiversionCard(diversion)); }
        Progression progression = _host.Me.Progression;
        if (progression != null)
        {
            // The enrolment card appears only when ProgressChoices returns a list that is not null
            // and not empty.
            List<UIElement> enrolment = ProgressChoices(progression, me.Hours, true);
            if (enrolment != null && enrolment.Count > 0) { stack.Children.Add(Ui.Card(enrolment.ToArray())); }
        }
        // Exactly one of the seat card and the next-step card is added, chosen by whether the
        // pilot holds a crew seat.
        stack.Children.Add(seat != null ? SeatCard(seat) : NextStepCard());
        Border offer = GuideOffer();
        if (offer != null) { stack.Children.Add(offer); }
        UIElement flownMap = _host.FlownMapSlot();
        if (flownMap != null)
        {
            TextBlock flown = new TextBlock { Text = "WHERE YOU'VE FLOWN", Style = (Style)Application.Current.FindResource("FactLabel"), Margin = new Thickness(0, 0, 0, 8) };
            stack.Children.Add(Ui.Card(new UIElement[] { flown, flownMap }));
        }
        ScheduleNow pilotSchedule = _host.Me.Schedule;
        if (pilotSchedule != null)
        {
            // With Seq 2, Legs 5 and LateMinutes 0 the text ends in "UTC." A positive LateMinutes
            // instead appends "You're … late." using Ui.Time. Clicking the link opens the schedule
            // page.
            Button sched = Ui.Link("Schedule, leg " + pilotSchedule.Seq + " of " + pilotSchedule.Legs + ": " + pilotSchedule.Flight + " " + pilotSchedule.From + " to " + pilotSchedule.To
                + ", due off " + pilotSchedule.Departs + " UTC" + (pilotSchedule.LateMinutes > 0 ? ". You're " + Ui.Time(pilotSchedule.LateMinutes) + " late." : "."), delegate { _host.Show("schedule"); });
            List<UIElement> rows = new List<UIElement> { sched };
            // The interim-maintenance and check-due rows are each added only when their value is
            // not null, and both use the muted text style.
            if (pilotSchedule.InterimUntil != null) { rows.Add(Ui.Text("The aircraft is in interim maintenance until " + pilotSchedule.InterimUntil + " UTC.", false, true)); }
            if (pilotSchedule.CheckDue != null) { rows.Add(Ui.Text(pilotSchedule.CheckDue, false, true)); }
            stack.Children.Add(Ui.Card(rows.ToArray()));
        }
        if (_host.Me.CrewWaiting > 0)
        {
            // A count of 1 gets singular wording. A count of 3 reads "3 co-pilot requests and
            // invitations to answer".
            stack.Children.Add(Ui.Card(new UIElement[] { Ui.Link(_host.Me.CrewWaiting == 1 ? "1 co-pilot request or invitation to answer"
                : _host.Me.CrewWaiting + " co-pilot requests and invitations to answer", delegate { _host.Show("copilots"); }) }));
        }

        StackPanel ratingBox = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        // The score is a percentage, so it is divided by 100 for the grade control: a score of 87
        // passes 0.87. With no rating yet, a dash is shown at 0.
        ratingBox.Children.Add(record.Rating != null ? Ui.Grade(record.Rating.Letter, record.Rating.Score / 100.0, 118, 44) : Ui.Grade("–", 0, 118, 44));
        ratingBox.Children.Add(new TextBlock { Text = "OVERALL RATING", Style = (Style)Application.Current.FindResource("FactLabel"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 2) });
        // Flights uses the N0 format, so 1234 shows with a group separator. Exactly one flight
        // takes the singular word.
        string summary = record.Rating == null ? "Starts with your first tracked flight" : record.Rating.Score + "%, over " + record.Rating.Flights.ToString("N0") + " " + (record.Rating.Flights == 1 ? "flight" : "flights");
        TextBlock summaryText = Ui.Text(summary, true, false);
        summaryText.FontSize = 13;
        summaryText.TextAlignment = TextAlignment.Center;
        ratingBox.Children.Add(summaryText);
        // A null Breakdown is treated as empty. The keys "procedures" and "passengers" get fixed
        // labels, and every other part shows its own Label.
        foreach (RatingPart part in record.Breakdown ?? new List<RatingPart>())
        {
            string label = part.Key == "procedures" ? "Procedures" : part.Key == "passengers" ? "Passengers" : part.Label;
            TextBlock name = Ui.Text(label, true, false);
            name.FontSize = 13;
            name.Margin = new Thickness(0, 6, 8, 0);
            TextBlock value = Ui.Text(part.Letter, false, true);
            value.Margin = new Thickness(0, 6, 0, 0);
            ratingBox.Children.Add(Ui.Spread(0, new double[] { 1, -30 }, new UIElement[] { name, value }));
        }

        List<UIElement> summaryParts = new List<UIElement> { Ui.Fact(me.Rank, me.Hours.ToString("N1"), "hours", 26) };
        // Progress(record) is turned into a list once. Every Grid in it is moved to the front with
        // a new margin, and the other items follow in their original order.
        List<UIElement> summaryExtra = Progress(record).ToList();
        foreach (Grid bar in summaryExtra.OfType<Grid>())
        {
            bar.Margin = new Thickness(0, 12, 0, 8);
            summaryParts.Add(bar);
        }
        summaryParts.AddRange(summaryExtra.Where(item => !(item is Grid)));
        summaryParts.Add(Ui.Text("Home hub " + record.Hub + ", now at " + me.At + ".", true, false));
        // Free hours are formatted to one decimal, for example 12.5, and the link opens the
        // free-flight page.
        if (_host.Me.FreeHours > 0)
        {
            summaryParts.Add(Ui.Link(_host.Me.FreeHours.ToString("N1") + " free flight hours (not counted towards your rank)", delegate { _host.Show("free"); }));
        }
        if (_host.Me.Unread > 0)
        {
            summaryParts.Add(Ui.Link(_host.Me.Unread == 1 ? "1 new alert" : _host.Me.Unread + " new alerts", delegate { _host.Show("alerts"); }));
        }
        // The first Logbook row is shown as the last flight. An empty logbook gives the "No
        // flights yet." line and no buttons.
        LogbookRow last = record.Logbook.FirstOrDefault();
        List<UIElement> lastParts = new List<UIElement> { new TextBlock { Text = "LAST FLIGHT", Style = (Style)Application.Current.FindResource("FactLabel"), Margin = new Thickness(0, 0, 0, 6) } };
        if (last == null) { lastParts.Add(Ui.Text("No flights yet.", true, false)); }
        else
        {
            // The grade badge is collapsed, not removed, when Grade is null, so the route text
            // keeps the same column.
            Border badge = new Border { Background = (Brush)Application.Current.FindResource("Gold"), CornerRadius = new CornerRadius(9), Width = 42, Height = 42, Visibility = last.Grade == null ? Visibility.Collapsed : Visibility.Visible, Child = new TextBlock { Text = last.Grade, Style = (Style)Application.Current.FindResource("BigValue"), FontSize = 17, Foreground = (Brush)Application.Current.FindResource("Space"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            TextBlock route = Ui.SubTitle(last.From + " to " + last.To + (last.Diverted ? " (diverted)" : ""));
            route.Margin = new Thickness(0, 0, 10, 0);
            route.VerticalAlignment = VerticalAlignment.Center;
            lastParts.Add(Ui.Spread(0, new double[] { 1, -42 }, new UIElement[] { route, badge }));
            // A null LandingFpm marks a flight reported by hand. Such flights get only the logbook
            // button below, because there is no tracked report to open.
            TextBlock detail = Ui.Text(last.Type + ", " + Ui.Time(last.Minutes) + ". " + (last.LandingFpm != null ? "Landed at " + last.LandingFpm.Value + " fpm." : "Reported by hand."), false, false);
            detail.Margin = new Thickness(0, 8, 0, 10);
            lastParts.Add(detail);
            // The report button passes the logbook row Id and a title made from the flight number
            // and the route.
            lastParts.Add(last.LandingFpm != null ? Ui.Row(Ui.Button("View report", delegate { ShowFlightReportAsync(last.Id, last.Flight + ", " + last.From + " to " + last.To); }, "SmallGhost"), Ui.Button("Your logbook", delegate { _host.Show("logbook"); }, "SmallGhost")) : Ui.Button("Your logbook", delegate { _host.Show("logbook"); }, "SmallGhost"));
        }
        // The three cards sit side by side, with the rating card in the first column.
        stack.Children.Add(Ui.Spread(14, new double[] { -210, 1, 1 }, new UIElement[] { Ui.Card(ratingBox), Ui.Card(summaryParts.ToArray()), Ui.Card(lastParts.ToArray()) }));

        // At most three flights are named and the rest are counted. With 5 airborne, three are
        // listed followed by "and 2 more".
        string flying = live.Flights.Count == 0 ? "Nobody's flying right now." : string.Join(", ", live.Flights.Take(3).Select(f => f.Flight + " " + f.From + " to " + f.To)) + (live.Flights.Count > 3 ? " and " + (live.Flights.Count - 3) + " more" : "");
        TextBlock mapText = Ui.Text("In the air now: " + flying, false, false);
        mapText.Margin = new Thickness(0, 0, 12, 0);
        mapText.VerticalAlignment = VerticalAlignment.Center;
        Button map = Ui.Button("Live map", delegate { _host.Show("map"); }, "SmallGhost");
        map.Margin = new Thickness(0);
        stack.Children.Add(Ui.Card(new UIElement[] { Ui.Spread(0, new double[] { 1, -92 }, new UIElement[] { mapText, map }) }));
        return stack;
    }

    /// <summary>
    /// Choose is checked before Fuel, so a diversion with both set shows only the fly-on and report
    /// choice. With neither set, the card has just the title and the message.
    /// </summary>
    Border DiversionCard(DiversionPending d)
    {
        List<UIElement> parts = new List<UIElement> { Ui.SubTitle(d.Flight + " diverted to " + d.At), Ui.Text(d.Message, false, false) };
        // Flying on calls the API straight away. Reporting asks for confirmation first and does
        // nothing if declined. Both paths return to the home page with their own message.
        if (d.Choose) { parts.Add(Ui.Row(Ui.Button("Wait and fly on to " + d.Destination, delegate { Act(delegate { return _host.Api.DiversionChooseAsync("flyon"); }, "Dispatch has your flight on to " + d.Destination + " lined up. Check your alerts for the time.", "home"); }, "Small"), Ui.Button("Report to dispatch", delegate { if (Dialog.Confirm(_host.Owner, "Report to dispatch", "Tell dispatch conditions at " + d.Destination + " won't clear soon? They'll cancel your next flight and send your aircraft empty to where it's needed next.", "Report", "Not yet", false)) { Act(delegate { return _host.Api.DiversionChooseAsync("report"); }, "Dispatch has been told. Check your alerts for what happens next.", "home"); } }, "SmallGhost"))); }
        else if (d.Fuel)
        {
            parts.Add(Ui.Text("What caused the fuel emergency?", false, true));
            // The combo box lists only the labels, and the selected index is used to look up the
            // key in FuelCauses by position, so both lists keep the same order.
            ComboBox causes = new ComboBox { ItemsSource = d.FuelCauses.Select(c => c.Label).ToList(), Width = 420, Margin = new Thickness(0, 0, 12, 10), HorizontalAlignment = HorizontalAlignment.Left };
            parts.Add(causes);
            parts.Add(Ui.Text("Be honest: dispatch uses this to plan better. If it was down to you, this flight's grade loses some points.", true, false));
            // Nothing is sent while no cause is selected, which is SelectedIndex -1. The pilot
            // sees a notice instead.
            parts.Add(Ui.Row(Ui.Button("Tell dispatch", delegate { if (causes.SelectedIndex < 0) { _host.Notice("Choose what caused it first."); return; } Act(delegate { return _host.Api.DiversionFuelAsync(d.FuelCauses[causes.SelectedIndex].Key); }, "Thanks. Dispatch has noted it.", "home"); }, "Small")));
        }
        return Ui.Card(parts.ToArray());
    }

    Border SeatCard(CrewSeat seat)
    {
        // Leaving needs confirmation. It then ends the invite by its InviteId and moves to the
        // co-pilots page. The text under the title depends on whether the PIC is already tracking.
        return Ui.Card(new UIElement[] { Ui.SubTitle(seat.Flight + ", " + seat.From + " to " + seat.To + " in the " + seat.Type), Ui.Text(seat.Pic + " is PIC, and their app records the flight. " + (seat.Flying ? "They're tracking it now." : "They haven't started tracking yet."), false, false), Ui.Text("Keep this app open and connected to your sim for the whole flight, as it shows the site you were aboard. You'll get the same hours and grade when it counts.", true, false), Ui.Row(Ui.Button("Leave this flight", delegate { if (Dialog.Confirm(_host.Owner, "Leave this flight", "Leave this flight? You won't get any hours from it.", "Leave", "Stay", true)) { Act(delegate { return _host.Api.CrewEndInviteAsync(seat.InviteId); }, "You've left that flight.", "copilots"); } }, "SmallGhost")) });
    }
}
