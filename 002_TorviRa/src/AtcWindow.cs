/*
 * Builds a topmost ATC window and rebuilds its whole content whenever the AtcService or CrewAtc it
 * was given raises Changed. Refill chooses one of three views: a placeholder when there is no
 * controller and no live shared cockpit, a co-pilot view fed by CrewAtc when only the crew link is
 * live, and otherwise the full controller view. Its buttons send spoken phrases to
 * AtcService.Button or CrewAtc.Button, stamped with the injected clock. Closing the window
 * unsubscribes from both sources before raising Closed, and at most one airport map window is kept
 * open from here.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using TorviRa.Core.Atc;

namespace TorviRa;

/// <summary>
/// The ATC window: a live strip, requests, the radio, and a transcript, over the themed dialog shell.
/// </summary>
public sealed class AtcWindow
{
    private readonly Window _window;
    /// <summary>
    /// The one container for all content; each refill clears it and adds everything again, so no
    /// control outlives a refill.
    /// </summary>
    private readonly StackPanel _panel = new() { Margin = new Thickness(20, 18, 20, 14) };
    private readonly AtcService _atc;
    /// <summary>
    /// Injected clock; every action and the mute check read the time from here rather than from the
    /// system.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Called on each refill, so a changed radio button setting shows up on the next rebuild.
    /// </summary>
    private readonly Func<string> _talkButton;
    private readonly CrewAtc _crew;
    /// <summary>
    /// Null while no map is open; OpenMap reuses a live instance instead of opening a second one.
    /// </summary>
    private AirportMapWindow? _map;
    /// <summary>
    /// Raised from the window's own Closed handler, after both Changed subscriptions are removed.
    /// </summary>
    public event EventHandler? Closed;

    public AtcWindow(Window owner, AtcService atc, CrewAtc crew, Func<DateTimeOffset> now, Func<string> talkButton)
    {
        _atc = atc;
        _crew = crew;
        _now = now;
        _talkButton = talkButton;
        // The shell gets no owner; instead the window is placed by hand relative to the owner
        // below.
        _window = Dialog.Shell(null, "ATC", 440);
        _window.Topmost = true;
        // Caps the height at 820 but keeps any smaller limit the shell already set.
        _window.MaxHeight = Math.Min(_window.MaxHeight, 820);
        _window.ShowInTaskbar = true;
        _window.WindowStartupLocation = WindowStartupLocation.Manual;
        // Offsets 80 from the owner and clamps at 0, so an owner at Left -200 puts this window at
        // 0 rather than off screen.
        _window.Left = Math.Max(0, owner.Left + 80);
        _window.Top = Math.Max(0, owner.Top + 80);
        _window.PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) _window.Close(); };
        // Both sources share one handler, so a change from either rebuilds the same panel.
        _atc.Changed += Changed;
        _crew.Changed += Changed;
        // Dropping the handlers on close stops the services from queuing refills into a window
        // that is gone.
        _window.Closed += (s, e) =>
        {
            _atc.Changed -= Changed;
            _crew.Changed -= Changed;
            Closed?.Invoke(this, e);
        };
        Dialog.Fill(_window, _panel, false);
        // Fills the panel once up front, since nothing is drawn until the first change otherwise.
        Refill();
    }

    /// <summary>
    /// Queues Refill on the window's dispatcher, so a change raised off the UI thread touches
    /// controls only on it; each change queues its own rebuild.
    /// </summary>
    private void Changed() =>
        _window.Dispatcher.BeginInvoke(Refill);

    public void Show() => _window.Show();

    public void Activate()
    {
        // A minimized window is restored first, since activating alone leaves it minimized.
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    public void Close() => _window.Close();

    private void Refill()
    {
        _panel.Children.Clear();
        var c = _atc.Controller;
        // The co-pilot view is used only when there is no controller of our own; a controller
        // always wins.
        if (c == null && _crew.Live) { RefillCrew(); return; }
        if (c == null)
        {
            _panel.Children.Add(Look.Header("ATC", "ATC starts once you're tracking a flight, or flying as a shared cockpit co-pilot.", null, "Accent"));
            AddClose();
            return;
        }
        var s = c.State;
        var stationName = c.StationName(s.Station);
        var tuned = c.Tuned();
        var muted = c.Muted(_now().ToUnixTimeSeconds());
        string status, tone;
        // Status checks run in priority order: transmitting beats everything, then emergency, then
        // no contact, finished, untuned. An emergency on an untuned frequency therefore reads
        // "Emergency".
        if (_atc.Listening) { status = "Transmitting"; tone = "Down"; }
        else if (s.Emergency) { status = "Emergency"; tone = "Down"; }
        else if (muted) { status = "No contact"; tone = "Down"; }
        else if (s.Station == Station.Done) { status = "Finished"; tone = "Accent2"; }
        else if (!tuned) { status = "Not tuned"; tone = "Gold"; }
        else { status = "On frequency"; tone = "Up"; }
        _panel.Children.Add(Look.Header(s.Station == Station.Done ? "ATC" : stationName, c.Callsign, status, tone));

        // The strip.
        string Ft(int ft) => ft <= 0 ? "–" : ft >= c.TransitionFt ? $"FL{ft / 100:000}" : $"{ft:#,0} ft";
        // From Airborne onward the arrival runway is shown if one is set; otherwise the departure
        // runway.
        var runway = s.Step >= AtcStep.Airborne && s.ArrivalRunway.Length > 0 ? s.ArrivalRunway : s.Runway;
        // Squawk stays a dash until past NeedClearance; the frequency tile gets no tone or note
        // when there is no frequency.
        _panel.Children.Add(Look.Tiles(
            Look.Tile("Frequency", s.Frequency ?? "–", s.Frequency == null ? null : tuned ? "Up" : "Gold", s.Frequency == null ? null : tuned ? "tuned" : "tune it to talk"),
            Look.Tile("Squawk", s.Squawk.Length > 0 && s.Step > AtcStep.NeedClearance ? s.Squawk : "–", s.Emergency ? "Down" : null),
            Look.Tile("Runway", runway.Length > 0 ? runway : "–"),
            Look.Tile("Cleared", Ft(s.ClearedAltitude), null, s.VectorHeading > 0 && !s.LandingCleared ? $"heading {s.VectorHeading:000}" : null)));
        // Ft prints a dash for zero or less and flight levels at or above TransitionFt: with
        // 18000, 24000 gives FL240 and 5000 gives 5,000 ft.
        var chips = new WrapPanel { Margin = new Thickness(0, 2, 0, 4) };
        if (c.NextRestriction is { } next) chips.Children.Add(Spaced(Look.Chip("Next: " + next, "Accent2")));
        if (s.Station == Station.Tower && s.SeqNumber > 1)
            chips.Children.Add(Spaced(Look.Chip($"Number {s.SeqNumber} to land", "Gold")));
        // Traffic is listed only once a last position is known (either coordinate nonzero): the
        // nearest three within 20 nm, with altitude cut to whole hundreds, so 12345 shows as
        // 12,300 ft.
        if (s.LastLat != 0 || s.LastLon != 0)
            foreach (var (t, nm) in c.Traffic.Select(t => (T: t, D: Geo.Distance(s.LastLat, s.LastLon, t.Lat, t.Lon))).Where(x => x.D <= 20).OrderBy(x => x.D).Take(3))
                chips.Children.Add(Spaced(Look.Chip($"{(t.Flight.Length > 0 ? t.Flight : "VA flight")} {nm:0} nm, {(t.OnGround ? "ground" : Ft(t.AltFt / 100 * 100))}", "Gold")));
        // The station's ATIS, to replay or read back.
        var atisFreq = c.AtisFrequency(c.AtisForArrival);
        // The label follows AtisForArrival; the same flag picked the frequency shown beside it.
        var atis = Ui.Button(c.AtisForArrival ? "Arrival ATIS" : "ATIS", () => _atc.PlayAtis(_now()), "SmallGhost");
        AutomationProperties.SetHelpText(atis, atisFreq == null ? "Hear the ATIS" : "Hear the ATIS, or tune " + atisFreq);
        chips.Children.Add(Spaced(atis));
        // The frequency chip appears only when the ATIS has a frequency to tune.
        if (atisFreq != null) chips.Children.Add(Spaced(Look.Chip("ATIS " + atisFreq, "Accent2")));
        _panel.Children.Add(chips);

        // The clearance waiting on you.
        if (s.Pending is { } pending)
        {
            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Read back and Wilco both go to ReadBack here; only the label and eyebrow change with
            // NeedsReadback.
            actions.Children.Add(Spaced(Ui.Button(pending.NeedsReadback ? "Read back" : "Wilco", () => _atc.ReadBack(_now()), "Small")));
            actions.Children.Add(Spaced(Ui.Button("Unable", () => _atc.Button("unable", _now()), "SmallGhost")));
            actions.Children.Add(Spaced(Ui.Button("Standby", () => _atc.Button("standby", _now()), "SmallGhost")));
            actions.Children.Add(Spaced(Ui.Button("Say again", () => _atc.Button("say again", _now()), "SmallGhost")));
            _panel.Children.Add(Look.Box(Look.Eyebrow(pending.NeedsReadback ? "Read back" : "Acknowledge"), Ui.Text(pending.Spoken), actions));
        }
        // The check-in button sends CheckInWords at click time, not the text built for the box, so
        // it follows any change since the refill.
        if (c.NeedsCheckIn)
        {
            var what = c.StationName(s.Station);
            var freq = s.Frequency;
            var words = $"Call {what}{(freq != null ? " on " + freq : "")} with who you are and your level: \"{what}, {c.Callsign}, {c.CheckInWords()}.\"";
            var body = Ui.Text(words);
            var check = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            check.Children.Add(Spaced(Ui.Button("Check in", () => _atc.Button(c.CheckInWords(), _now()), "Small")));
            _panel.Children.Add(Look.Box(Look.Eyebrow("Check in"), body, check));
        }

        // Sections are added top to bottom in this order, so the order here is the on-screen
        // order.
        AddFirstOfficer();
        _panel.Children.Add(Look.Eyebrow("Radio", 12));
        AddTranscript(_atc.Log);
        {
            var talkButton = _talkButton();
            // While transmitting the hint changes to the release prompt; with no radio button set
            // it points to Settings.
            var talkLine = Ui.Text(_atc.Listening ? "Transmitting... let go to send."
                : talkButton.Length > 0 ? $"Hold {talkButton} to talk, or use the buttons." : "Set a radio button in Settings to talk, or use the buttons.",
                !_atc.Listening);
            talkLine.FontSize = 12;
            talkLine.Margin = new Thickness(0, 0, 0, 2);
            _panel.Children.Add(talkLine);
        }
        // Requests are offered only with nothing pending, so a waiting clearance replaces them
        // with its answer buttons.
        if (s.Pending == null)
        {
            var buttons = new WrapPanel();
            // Main requests get the "Small" style and the rest "SmallGhost"; the label and the
            // spoken words are passed separately.
            void Req(string label, string said, bool main = false)
                => buttons.Children.Add(Spaced(Ui.Button(label, () => _atc.Button(said, _now()), main ? "Small" : "SmallGhost")));
            switch (s.Step)
            {
                case AtcStep.NeedClearance: Req("Request clearance", "request clearance", true); break;
                // After clearance both push and start and taxi are offered, push being the main
                // one.
                case AtcStep.Cleared: Req("Request push and start", "request push and start", true); Req("Request taxi", "request taxi"); break;
                case AtcStep.PushApproved: Req("Request taxi", "request taxi", true); break;
                case AtcStep.TaxiCleared: Req("Ready for departure", "ready for departure", true); break;
                case AtcStep.Airborne:
                    // Vectors are offered only while no approach is cleared, none are already
                    // wanted and no vector leg is running.
                    if (!s.ApproachCleared && !s.VectorsWanted && s.VectorLeg == VectorLeg.None)
                        Req("Request vectors", "request vectors");
                    break;
            }
            // Radio check is added for every step, so the requests row is never empty.
            Req("Radio check", "radio check");
            _panel.Children.Add(Look.Eyebrow("Requests", 8));
            _panel.Children.Add(buttons);
        }

        // Cancel appears only once an emergency is declared.
        AddEmergency(s.Emergency, say => _atc.Button(say, _now()));
        AddClose();
    }

    /// <summary>
    /// The shared cockpit: the captain's ATC, seen from the co-pilot's seat.
    /// </summary>
    private void RefillCrew()
    {
        // State may be null; the header then falls back to "ATC" and the tiles are skipped.
        var s = _crew.State;
        _panel.Children.Add(Look.Header(s?.Station is { Length: > 0 } st ? st : "ATC",
            "Shared cockpit on " + _crew.Flight + ": the captain's ATC",
            _crew.Listening ? "Transmitting" : "Co-pilot", _crew.Listening ? "Down" : "Accent2"));
        if (s != null)
        {
            _panel.Children.Add(Look.Tiles(
                Look.Tile("Frequency", s.Frequency.Length > 0 ? s.Frequency : "–"),
                Look.Tile("Squawk", s.Squawk.Length > 0 ? s.Squawk : "–")));
        }
        if (s?.Pending is { Length: > 0 } pending)
        {
            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Unlike the solo view, Wilco here sends "wilco" as words, while Read back calls
            // ReadBack.
            actions.Children.Add(Spaced(Ui.Button(s.NeedsReadback ? "Read back" : "Wilco", s.NeedsReadback ? _crew.ReadBack : () => _crew.Button("wilco"), "Small")));
            actions.Children.Add(Spaced(Ui.Button("Unable", () => _crew.Button("unable"), "SmallGhost")));
            actions.Children.Add(Spaced(Ui.Button("Standby", () => _crew.Button("standby"), "SmallGhost")));
            actions.Children.Add(Spaced(Ui.Button("Say again", () => _crew.Button("say again"), "SmallGhost")));
            _panel.Children.Add(Look.Box(Look.Eyebrow(s.NeedsReadback ? "Read back" : "Acknowledge"), Ui.Text(pending), actions));
        }
        _panel.Children.Add(Look.Eyebrow("Radio", 12));
        AddTranscript(_crew.Log);
        {
            var talkButton = _talkButton();
            // No transmitting wording here; the header alone shows that in this view.
            var talkLine = Ui.Text(talkButton.Length > 0 ? $"Hold {talkButton} to talk, or use the buttons." : "Set a radio button in Settings to talk, or use the buttons.", true);
            talkLine.FontSize = 12;
            _panel.Children.Add(talkLine);
        }
        _panel.Children.Add(Look.Eyebrow("Requests", 8));
        var requests = new WrapPanel();
        requests.Children.Add(Spaced(Ui.Button("Radio check", () => _crew.Button("radio check"), "SmallGhost")));
        _panel.Children.Add(requests);
        // Passing false means Cancel emergency is never offered in the co-pilot view.
        AddEmergency(false, _crew.Button);
        AddClose();
    }

    private void AddTranscript(System.Collections.Generic.IReadOnlyList<(string Who, string Text)> log)
    {
        // An empty log shows a placeholder line instead of bubbles.
        if (log.Count == 0)
        {
            _panel.Children.Add(Ui.Text("No calls yet.", true));
            return;
        }
        // The recent part of it: enough to read back what you were last cleared to, without a wall of history.
        foreach (var (who, text) in log.TakeLast(6))
            _panel.Children.Add(Look.Bubble(who, text, who == "You" || who == "Co-pilot" || who == "First officer", who == "Tracker"));
    }

    private void AddFirstOfficer()
    {
        _panel.Children.Add(Look.Eyebrow("First officer", 8));
        // Without a first officer the options are replaced by a note whose wording depends on
        // CheckRide.
        if (_atc.NoFirstOfficer)
        {
            _panel.Children.Add(Ui.Text(_atc.CheckRide
                ? "Not on a check ride: the radios and the flying are all yours."
                : "Not on a shared cockpit flight: your co-pilot is your first officer.", true));
            return;
        }
        var row = new WrapPanel();
        // The chosen option gets the "Small" style and the help text "Chosen", the others
        // "SmallGhost" and empty help text.
        void Option(string label, FoHelp help)
        {
            var chosen = _atc.Help == help;
            var button = Ui.Button(label, () => _atc.SetHelp(help), chosen ? "Small" : "SmallGhost");
            AutomationProperties.SetHelpText(button, chosen ? "Chosen" : "");
            row.Children.Add(Spaced(button));
        }
        Option("Off", FoHelp.Off);
        Option("Tunes radios", FoHelp.Frequencies);
        Option("Talks to ATC", FoHelp.Radios);
        _panel.Children.Add(row);
        // With the first officer flying, the early return hides the take-control button and shows
        // only the hand-back box.
        if (_atc.FoHasControl)
        {
            var handBack = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            handBack.Children.Add(Spaced(Ui.Button("I have control", _atc.HandBack, "Small")));
            _panel.Children.Add(Look.Box(
                Look.Eyebrow("The first officer has control"),
                Ui.Text("They're flying on the autopilot, talking to ATC and looking after the cabin. They'll call you before the top of descent. Say \"I have control\" on the radio button, or:"),
                handBack));
            return;
        }
        // A null reason means control can be handed over; any reason disables the button and is
        // shown under it.
        var reason = _atc.CannotTakeControl(_atc.Phase);
        var take = Ui.Button("First officer has control", () => _atc.TakeControl(_atc.Phase), "SmallGhost");
        take.IsEnabled = reason == null;
        var takeRow = new WrapPanel();
        takeRow.Children.Add(Spaced(take));
        _panel.Children.Add(takeRow);
        if (reason != null)
        {
            var why = Ui.Text(reason, true);
            why.FontSize = 12;
            _panel.Children.Add(why);
        }
    }

    private void AddEmergency(bool declared, Action<string> say)
    {
        _panel.Children.Add(Look.Eyebrow("Emergency", 6));
        var row = new WrapPanel();
        row.Children.Add(Spaced(Ui.Button("MAYDAY", () => say("mayday mayday mayday"), "SmallDanger")));
        row.Children.Add(Spaced(Ui.Button("PAN PAN", () => say("pan pan pan pan pan pan"), "SmallDanger")));
        if (declared) row.Children.Add(Spaced(Ui.Button("Cancel emergency", () => say("cancel emergency"), "SmallGhost")));
        _panel.Children.Add(row);
    }

    /// <summary>
    /// Sets the margin on the element itself and returns it, so it can wrap a constructor or call
    /// inline.
    /// </summary>
    private static T Spaced<T>(T element) where T : FrameworkElement
    {
        element.Margin = new Thickness(0, 0, 8, 8);
        return element;
    }

    private void AddClose()
    {
        var close = Ui.Button("Close", _window.Close, "Ghost");
        close.Margin = new Thickness(0, 6, 0, 0);
        // The map, a separate window, for seeing where things are rather than being told.
        var map = Ui.Button("Airport map", OpenMap, "Ghost");
        map.Margin = new Thickness(0, 6, 8, 0);
        // Map sits left of Close in the same row, as the bottom of every view.
        _panel.Children.Add(Ui.Row(map, close));
    }

    private void OpenMap()
    {
        // A map already open is brought forward rather than duplicated.
        if (_map != null) { _map.Activate(); return; }
        _map = new AirportMapWindow(_window, _atc);
        // Clearing the field on close lets the next click open a fresh map.
        _map.Closed += (_, _) => _map = null;
        _map.Show();
    }
}
