using System.Drawing;
using System.IO;
using System.Text.Json;
using TorviRa.Core;
using WindowsForms = System.Windows.Forms;

namespace TorviRa;

/// <summary>
/// Tells a pilot something worth hearing, in Windows' own notification style, so the tracker works
/// while it is in the tray or behind other windows. Alerts only start once the tracker is up, and say
/// what is new rather than repeating the whole feed.
/// </summary>
public sealed class DesktopAlerts : IDisposable
{
    /// <summary>
    /// Persisted as JSON between runs, so the tray hint, the switch and what has already been
    /// mentioned survive a restart.
    /// </summary>
    public sealed class State
    {
        public bool ToldAboutTray { get; set; }
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// -1 means the feed has never been read, which makes the first check read it just to learn
        /// the latest id.
        /// </summary>
        public int LastAlertId { get; set; } = -1;
        public string LastLeg { get; set; } = "";
    }

    public const int LegDueMinutes = 30;            // how far ahead to mention a departure (minutes)

    private readonly WindowsForms.NotifyIcon _icon;
    private readonly string _file = Path.Combine(AppData.Folder, "desktop-alerts.json");
    private State _state;
    /// <summary>
    /// A single flag for the one balloon: whichever balloon was shown last decides what a click on
    /// it raises.
    /// </summary>
    private bool _balloonOpensAlerts = true;

    public event Action? Clicked;                   // someone who clicked this balloon means their alert
    public event Action? OpenRequested;             // the icon's own menu or a left click, for anyone
    public event Action? ExitRequested;

    public DesktopAlerts()
    {
        _state = Load();
        Stream? icon = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/tracker.ico"))?.Stream;
        var menu = new WindowsForms.ContextMenuStrip();
        menu.Items.Add("Open EE Flight Tracker", null, (_, _) => OpenRequested?.Invoke());
        menu.Items.Add("Exit", null, (_, _) => ExitRequested?.Invoke());
        _icon = new WindowsForms.NotifyIcon
        {
            Text = "EE Flight Tracker",
            Icon = icon is null ? SystemIcons.Application : new Icon(icon),
            ContextMenuStrip = menu,
            Visible = true
        };
        // Reads the flag at click time, so a click on an older balloon follows the newest
        // balloon's choice.
        _icon.BalloonTipClicked += (_, _) => (_balloonOpensAlerts ? Clicked : OpenRequested)?.Invoke();
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == WindowsForms.MouseButtons.Left) OpenRequested?.Invoke();
        };
    }

    private void Balloon(string title, string text, bool opensAlerts)
    {
        // Set before showing, so a click can never arrive while the flag still holds the previous
        // balloon's choice.
        _balloonOpensAlerts = opensAlerts;
        _icon.ShowBalloonTip(10000, title, text, WindowsForms.ToolTipIcon.None);
    }

    public void Notify(string title, string text) => Balloon(title, text, false);

    /// <summary>Says once, ever, that the tracker keeps running in the notification area.</summary>
    public void TellAboutTray()
    {
        if (_state.ToldAboutTray) return;
        _state.ToldAboutTray = true;
        Save();
        Balloon("EE Flight Tracker is still running", "It's here in the notification area. Click the icon to open it, or right-click it to exit.", false);
    }

    public bool Enabled
    {
        get => _state.Enabled;
        set { _state.Enabled = value; Save(); }
    }

    private State Load()
    {
        try
        {
            return File.Exists(_file)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(_file)) ?? new State()
                : new State();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new State();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(AppData.Folder);
            File.WriteAllText(_file, JsonSerializer.Serialize(_state));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>One check, at a time, from the tracker's own poll.</summary>
    public async Task CheckAsync(TrackerApi api, MeInfo me, bool inFront, bool tracking)
    {
        if (!_state.Enabled) return;
        // The feed is read whenever anything is unread, and once at the start to learn the latest id.
        if (me.Unread > 0 || _state.LastAlertId < 0)
        {
            var feed = await api.NotificationsAsync();
            var (fresh, latest) = AlertRules.NewAlerts(feed.Notifications, _state.LastAlertId);
            // Saves only when the id moves, which avoids rewriting the file on every poll while
            // nothing is new.
            if (latest != _state.LastAlertId) { _state.LastAlertId = latest; Save(); }
            if (!inFront && fresh.Count > 0)
            {
                // The last entry in the list titles the balloon; when several are new, its title
                // leads the summary.
                NotificationRow subject = fresh[^1];
                Balloon(fresh.Count == 1 ? subject.Title : fresh.Count + " new alerts",
                        fresh.Count == 1 ? Trim(subject.Body) : subject.Title + ", and more. Open the tracker to read them.",
                        true);
                // Returns early, so a due leg waits for a later poll rather than replacing this
                // balloon.
                return;
            }
        }
        ScheduleNow? next = me.Schedule;
        if (next is null || tracking) return;
        // A leg coming on to be due, once: each departure time is only ever mentioned the one time.
        DateTime? due = AlertRules.ParseDue(next.Departs, DateTime.UtcNow);
        if (due is null) return;
        // The key is the flight plus its departure text, so a rescheduled departure counts as a
        // new leg.
        string leg = next.Flight + " " + next.Departs;
        double minutes = (due.Value - DateTime.UtcNow).TotalMinutes;
        // Only departures in the window (0, 30] minutes are mentioned, and only if not already
        // recorded.
        if (minutes <= 0 || minutes > LegDueMinutes || _state.LastLeg == leg) return;
        // Recorded even when the window is in front and no balloon shows, so the leg is never
        // announced later.
        _state.LastLeg = leg;
        Save();
        if (!inFront)
            Balloon(next.Flight + " is due off soon",
                $"{next.From} to {next.To}, due off at {due.Value:HH:mm} UTC, in {(int)Math.Ceiling(minutes)} minutes.", false);
    }

    private static string Trim(string body)
    {
        string clean = body.Replace('\n', ' ').Trim();
        // Caps the text at 200 characters: 197 kept plus "...".
        return clean.Length > 200 ? clean[..197] + "..." : clean;
    }

    public void Dispose()
    {
        // Hidden before disposal so the icon leaves the notification area straight away.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
