/*
 * Shows a topmost WPF cabin panel beside the owner window and keeps it current by polling. Every
 * two seconds `Refill` reads a fresh snapshot from the `_context` delegate and folds the visible
 * values into one signature string. It rebuilds every control in `_panel` only when that string
 * differs from the last one. Seat clicks, the boarding button and announcements all call `Refill`
 * directly, so changes appear without waiting for the timer. `Say` marks the window busy while the
 * `_announce` delegate runs, which disables the announcement buttons. `Show` starts the timer, and
 * closing the window stops it and raises `Closed`.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TorviRa.Core;
using TorviRa.Core.Cabin;

namespace TorviRa;

/// Cabin crew: progress, the seat map, the crew, what passengers say,
/// and the captain's announcements. Sits alongside the flight window
/// rather than taking it over.
public sealed class CabinWindow
{
    private readonly Window _window;
    private readonly StackPanel _panel = new() { Margin = new Thickness(20, 18, 20, 14) };
    /// <summary>
    /// Called at the start of every `Refill` and never cached, so each rebuild reflects the
    /// caller's current cabin, phase, engine state, clock and highlighted seat.
    /// </summary>
    private readonly Func<(CabinDirector? Cabin, FlightPhase Phase, bool EngineRunning, long Now, string? EventSeat)> _context;
    private readonly Func<Announcement, Task> _announce;
    private readonly Action _skipBoarding;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Signature of the last drawn state. It starts empty, and a real signature is always "none" or
    /// a non-empty joined string, so the first `Refill` always builds.
    /// </summary>
    private string _shown = "";
    /// <summary>
    /// True while an announcement is being awaited. It is part of the signature, so toggling it
    /// forces a rebuild that disables or re-enables the buttons.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The passenger clicked on the seat map. It survives rebuilds, and its seat is in the
    /// signature, so picking another seat redraws.
    /// </summary>
    private Passenger? _picked;

    public event EventHandler? Closed;

    public CabinWindow(Window owner,
        Func<(CabinDirector?, FlightPhase, bool, long, string?)> context,
        Func<Announcement, Task> announce,
        Action skipBoarding)
    {
        _context = context;
        _announce = announce;
        _skipBoarding = skipBoarding;
        // The shell gets no owner, so the window is placed by hand 60 units right of and below the
        // owner and clamped at zero so it does not start off the left or top edge.
        _window = Dialog.Shell(null, "Cabin", 480);
        _window.Topmost = true;
        _window.MaxHeight = Math.Min(_window.MaxHeight, 860);
        _window.ShowInTaskbar = true;
        _window.WindowStartupLocation = WindowStartupLocation.Manual;
        _window.Left = Math.Max(0, owner.Left + 60);
        _window.Top = Math.Max(0, owner.Top + 60);
        _window.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) _window.Close(); };
        // Stopping the timer here means no `Refill` runs against a closed window; listeners are
        // told afterwards.
        _window.Closed += (s, e) => { _timer.Stop(); Closed?.Invoke(this, e); };
        Dialog.Fill(_window, _panel);

        _timer.Tick += (_, _) => Refill();
        // Builds the content before the window is shown; polling begins only when `Show` starts
        // the timer.
        Refill();
    }

    public void Show()
    {
        _window.Show();
        _timer.Start();
    }

    public void Activate()
    {
        // A minimized window would not come forward on `Activate` alone, so its state is restored
        // first.
        if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    /// <summary>
    /// Closing runs the `Closed` handler above, which stops the timer and raises this class's
    /// `Closed` event.
    /// </summary>
    public void Close() => _window.Close();

    /// Rebuilds only when something shown has changed.
    private void Refill()
    {
        var (cabin, phase, engineRunning, now, eventSeat) = _context();
        var p = cabin?.Progress(now);
        // The progress fraction enters the signature scaled by 50 and truncated, so the bar
        // redraws only in 2% steps. For example, 0.31 and 0.32 both give 15, and 0.33 gives 16.
        var shown = cabin == null ? "none"
            : string.Join("|", cabin.State.Step, phase, engineRunning, string.Join(",", cabin.State.Announced),
                _busy, cabin.Mood, cabin.State.Comments.Count, cabin.State.Comments.LastOrDefault(),
                cabin.State.BeltsWereOn, cabin.Seated(now), p?.Detail, (int)((p?.Fraction ?? 0) * 50), eventSeat,
                _picked?.Seat, cabin.CaptainGo, cabin.Status, cabin.State.ServicePaused);
        if (shown == _shown) return;
        _shown = shown;
        // Everything below is rebuilt from scratch, so no control keeps state between refreshes
        // except `_picked`.
        _panel.Children.Clear();

        if (cabin == null || !cabin.HasPassengers)
        {
            _panel.Children.Add(Look.Header("Cabin", "No passengers on this flight.", null, "Accent"));
            AddClose();
            return;
        }

        int total = cabin.People.Passengers.Count;
        _panel.Children.Add(Look.Header(
            "Cabin", $"{cabin.Flight.Flight} to {CabinScript.Place(cabin.Flight.Destination)}  ·  {total} passengers",
            cabin.Status, StepColour(cabin.State.Step, cabin.State.ServicePaused)));

        if (p != null)
        {
            var title = Ui.Text(p.Title, false, true);
            _panel.Children.Add(Look.Box(title,
                Look.Bar(p.Fraction, p.Title.StartsWith("Deboarding") ? "Accent2" : "Gold"),
                Ui.Text(p.Detail, true)));
        }

        int mood = cabin.Mood;
        // `BeltsWereOn` is three-way: null shows a dash, and only true tints the tile gold.
        string belts = cabin.State.BeltsWereOn is { } seen ? (seen ? "On" : "Off") : "–";
        var cab = cabin.State.Step switch
        {
            CabinStep.SecureForTakeoff or CabinStep.Climbing or CabinStep.SecureForLanding or CabinStep.Landed =>
                ("Secure", "Up"),
            CabinStep.SafetyDemo or CabinStep.Descent => ("Preparing", "Gold"),
            _ => ("Open", null),
        };
        // The mood tile colour uses 80 and 55 as cut-offs, while `MoodWord` uses its own steps. A
        // mood of 78 is therefore a gold tile labelled "Happy".
        _panel.Children.Add(Look.Tiles(
            Look.Tile("On board", $"{cabin.Seated(now)}/{total}"),
            Look.Tile("Seat belts", belts, cabin.State.BeltsWereOn == true ? "Gold" : null),
            Look.Tile("Cabin", cab.Item1, cab.Item2),
            Look.Tile("Mood", $"{mood}%", mood >= 80 ? "Up" : mood >= 55 ? "Gold" : "Down", MoodWord(mood))));

        _panel.Children.Add(Look.Eyebrow("Seat map", 8));
        // The click handler stores the passenger and calls `Refill` at once, so the detail box
        // appears without waiting for the next tick.
        _panel.Children.Add(Look.SeatMap(cabin.People, cabin.Seated(now), eventSeat,
            p => { _picked = p; Refill(); }, 420));
        var note = Ui.Text(eventSeat == null
            ? "Lit seats are taken: gold for business, blue for economy. Click one for the passenger."
            : "Red: " + eventSeat + ", the passenger the crew are looking after. Click a seat for the passenger.", true);
        note.FontSize = 12;
        note.Margin = new Thickness(0, 4, 0, 4);
        _panel.Children.Add(note);

        if (_picked is { } pk)
        {
            // Crew comments are stored as "seat:text", so the latest one with this seat prefix
            // belongs to the passenger. Slicing past the seat and colon, then trimming, turns
            // "12A: Thanks" into "Thanks".
            var said = cabin.State.Comments.LastOrDefault(c => c.Text.StartsWith(pk.Seat + ":", StringComparison.Ordinal));
            _panel.Children.Add(Look.Box(
                Ui.Text(pk.Seat + "  " + pk.Name, false, true),
                Ui.Text(pk.Class + TraitText(pk.Trait), true),
                Ui.Text(said == null ? "Hasn't said anything to the crew yet." : said.Text[(pk.Seat.Length + 1)..].Trim())));
        }

        // What has stuck with the cabin, good and bad, worst first.
        var factors = cabin.State.Lost.Where(l => l.Value >= 1).Select(l => (l: FactorLabel(l.Key), w: -l.Value))
            .Concat(cabin.State.Won.Where(w => w.Value >= 1).Select(w => (l: FactorLabel(w.Key), w: w.Value)))
            .OrderBy(f => f.w).Take(4).ToList();
        // Losses are negated before sorting, so ascending order puts the biggest loss first. Lost
        // 5 and 2 with won 1 and 3 gives -5, -2, +1, +3, and only four are kept. Values under 1
        // are dropped.
        if (factors.Count > 0)
        {
            _panel.Children.Add(Look.Eyebrow("What passengers noticed", 12));
            var wrap = new WrapPanel();
            foreach (var f in factors)
            {
                // Only gains get an explicit plus sign, because negative numbers already carry
                // their minus. The "0" format rounds to whole numbers.
                var chip = Look.Chip($"{f.l} {(f.w > 0 ? "+" : "")}{f.w:0}", f.w > 0 ? "Up" : "Down");
                chip.Margin = new Thickness(0, 0, 6, 6);
                wrap.Children.Add(chip);
            }
            _panel.Children.Add(wrap);
        }

        _panel.Children.Add(Look.Eyebrow($"Crew of {cabin.People.Crew.Count}", 12));
        var roster = new StackPanel();
        // The loop index is passed to `CrewDoing` because each crew member's task depends on their
        // position in the list.
        for (int i = 0; i < cabin.People.Crew.Count; i++)
        {
            var member = cabin.People.Crew[i];
            roster.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 3),
                Inlines =
                {
                    new Run(member.Name) { FontWeight = FontWeights.SemiBold },
                    new Run("  " + member.Role + ": " + CrewDoing(cabin.State, i)) { Foreground = Look.Brush("Muted") },
                }
            });
        }
        _panel.Children.Add(roster);

        if (cabin.State.Comments.Count > 0)
        {
            _panel.Children.Add(Look.Eyebrow("In the cabin", 12));
            // The four newest comments are shown, newest first.
            foreach (var c in cabin.State.Comments.TakeLast(4).Reverse())
            {
                // A ": " found at positions 1 to 4 is taken as a seat prefix. "14C: \"Lovely\""
                // gives seat 14C and the text Lovely with its quotes trimmed. Anything else is
                // shown whole under "Cabin". `At` is read as Unix seconds and shown as local
                // HH:mm.
                int cut = c.Text.IndexOf(": ", StringComparison.Ordinal);
                _panel.Children.Add(cut > 0 && cut < 5
                    ? Look.Bubble(
                        $"Seat {c.Text[..cut]}  ·  {DateTimeOffset.FromUnixTimeSeconds(c.At).ToLocalTime():HH:mm}",
                        c.Text[(cut + 2)..].Trim('"'))
                    : Look.Bubble("Cabin", c.Text));
            }
        }

        var buttons = CaptainAnnouncements.For(phase, cabin.State.Step, engineRunning);
        _panel.Children.Add(Look.Eyebrow("Your announcements", 12));
        var row = new WrapPanel();
        // Boarding ends when you say so.
        if (cabin.CaptainGo is { } go)
            row.Children.Add(Spaced(Ui.Button(go, () => { _skipBoarding(); Refill(); },
                go.StartsWith("Start") ? "Small" : "SmallGhost")));
        foreach (var b in buttons)
        {
            // `Announced` holds the announcement kinds as strings. A kind already made gets a tick
            // and the ghost style, but it can still be pressed again.
            bool said = cabin.State.Announced.Contains(b.Kind.ToString());
            var button = Ui.Button((said ? "✓ " : "") + b.Label, () => Say(b.Kind),
                said ? "SmallGhost" : "Small");
            button.IsEnabled = !_busy;
            System.Windows.Automation.AutomationProperties.SetName(button, b.Label + (said ? ", already made" : ""));
            row.Children.Add(Spaced(button));
        }
        // The placeholder is added only when there are no announcement buttons and the step is not
        // `Boarding`.
        if (buttons.Count == 0 && cabin.State.Step != CabinStep.Boarding)
            row.Children.Add(Ui.Text("None for now.", true));
        _panel.Children.Add(row);

        _panel.Children.Add(Look.Eyebrow("Emergency", 6));
        var emergency = new WrapPanel();
        // Emergency buttons depend only on the phase, not on the cabin step, and are disabled
        // while another announcement is running.
        foreach (var b in CaptainAnnouncements.Emergency(phase))
        {
            var button = Ui.Button(b.Label, () => Say(b.Kind), "SmallDanger");
            button.IsEnabled = !_busy;
            emergency.Children.Add(Spaced(button));
        }
        _panel.Children.Add(emergency);

        var tail = Ui.Row(
            Ui.Button("Passenger list", () => ManifestWindow.Show(_window, cabin.People), "SmallGhost"),
            Ui.Button("Close", _window.Close, "Ghost"));
        tail.Margin = new Thickness(0, 10, 0, 0);
        _panel.Children.Add(tail);
    }

    private static Button Spaced(Button b) { b.Margin = new Thickness(0, 0, 8, 8); return b; }

    /// The header colour for each step.
    private static string StepColour(CabinStep step, bool paused) => step switch
    {
        CabinStep.Boarding or CabinStep.Deboarding => "Accent",
        CabinStep.SecureForTakeoff or CabinStep.SecureForLanding => "Up",
        CabinStep.Service => paused ? "Gold" : "Up",
        CabinStep.SafetyDemo or CabinStep.Descent => "Gold",
        _ => "Accent2",
    };

    /// <summary>
    /// Cut-offs at 90, 75, 55 and 35; for example, 54 reads "Unhappy" and 34 reads "Angry".
    /// </summary>
    private static string MoodWord(int mood) => mood >= 90 ? "Delighted"
        : mood >= 75 ? "Happy" : mood >= 55 ? "Mixed" : mood >= 35 ? "Unhappy" : "Angry";

    private static string TraitText(Trait trait) => trait switch
    {
        Trait.Nervous => ", a nervous flyer",
        Trait.Family => ", travelling with family",
        Trait.Business => ", on business",
        Trait.Connection => ", making a connection",
        Trait.FrequentFlyer => ", a frequent flyer",
        _ => "",
    };

    /// How each thing the passengers noticed is named.
    private static string FactorLabel(string key) => key switch
    {
        "pax_bank" => "Steep turns",
        "pax_gforce" => "Jolts",
        "pax_rough_belts" => "Bumps, belts off",
        "bounce" => "Bounced landing",
        "cabin_late" => "Rushed cabin",
        "pax_wait" => "Long wait",
        "pax_announce" => "Announcements",
        "pax_service" => "Service",
        "landing" => "Firm landing",
        _ => key,
    };

    /// What each of them is up to right now, by the step and their
    /// place in the crew: the first one leads, the others alternate.
    private static string CrewDoing(CabinState s, int i)
    {
        // Index 0 is the lead, and the rest alternate by parity. During `Service`, crew member 1
        // serves meals and crew member 2 serves drinks. The `ServicePaused` case is checked before
        // the index-0 case, so the lead is also shown seated.
        bool odd = i % 2 == 1;
        return (s.Step, i) switch
        {
            (CabinStep.Boarding, 0) => "Welcoming passengers at the door",
            (CabinStep.Boarding, _) => odd ? "Helping with bags" : "Checking boarding passes",
            (CabinStep.BoardingComplete, 0) => "Paperwork done, ready for doors",
            (CabinStep.BoardingComplete, _) => "Closing the lockers",
            (CabinStep.SafetyDemo, 0) => "Reading the safety briefing",
            (CabinStep.SafetyDemo, _) => "Demonstrating in the aisle",
            (CabinStep.SecureForTakeoff or CabinStep.Climbing or CabinStep.SecureForLanding or CabinStep.Landed, _) => "Seated and strapped in",
            (CabinStep.Service, _) when s.ServicePaused => "Seated until the sign goes off",
            (CabinStep.Service, 0) => "Running the service from the front",
            (CabinStep.Service, _) => odd ? "Serving meals" : "Serving drinks",
            (CabinStep.Cruise, 0) => "Walking the cabin",
            (CabinStep.Cruise, _) => odd ? "Resting in the galley" : "Answering call bells",
            (CabinStep.Descent, 0) => "Checking the cabin for landing",
            (CabinStep.Descent, _) => "Collecting rubbish, checking belts",
            (CabinStep.Deboarding, 0) => "Saying goodbye at the door",
            (CabinStep.Deboarding, _) => "Checking the cabin is clear",
            _ => "Off duty",
        };
    }

    /// <summary>
    /// The busy flag is set and drawn before awaiting, so the buttons are disabled during playback.
    /// The `finally` clears it and redraws even if `_announce` throws.
    /// </summary>
    private async Task Say(Announcement kind)
    {
        _busy = true;
        Refill();
        try { await _announce(kind); }
        finally { _busy = false; Refill(); }
    }

    /// <summary>
    /// Used only in the no-passenger view, which has no other controls to hold a close button.
    /// </summary>
    private void AddClose()
    {
        var button = Ui.Button("Close", _window.Close, "Ghost");
        button.Margin = new Thickness(0, 10, 0, 0);
        _panel.Children.Add(Ui.Row(button));
    }
}
