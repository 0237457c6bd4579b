using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TorviRa.Core;
using TorviRa.Core.Cabin;

namespace TorviRa;

public partial class MainWindow : Window, IAppHost
{
    /// <summary>
    /// Three parts, major.minor.build. With no version in the assembly, "1.0.0" is used.
    /// </summary>
    static readonly string Version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    readonly TrackerApi _api = new(AppData.Server, Version);
    readonly SimSource _sim = new();
    readonly DesktopAlerts _alerts = new();
    readonly Speaker _speaker = new();
    readonly DispatcherTimer _sendTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    readonly DispatcherTimer _clockTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    readonly Updater _updater = new(AppData.Server);
    /// <summary>When the crew seat last phoned in, so a second call is never sent early.</summary>
    DateTime _lastPresence = DateTime.MinValue;

    Pages? _pages;
    WeatherWindow? _weather;
    readonly OverlayService _overlay;
    readonly CaptainPa _pa;
    readonly PushToTalk _ptt;
    readonly PushToTalk _radio;
    readonly AtcService _atc;
    readonly CrewAtc _crewAtc;
    FlightSession? _session;
    MeInfo? _me;
    SimSample? _last;
    string? _simName;
    string? _verifyUrl;
    bool _sending;
    bool _exiting;
    /// <summary>How far along the leg the progress bar has got, so it never slides
    /// back while the same flight is flown to the same destination.</summary>
    ((FlightSession? Session, double? Lat, double? Lon) Leg, double Fraction) _furthest;
    DemoSim? _demoSim;
    BookingInfo? _demoBooking;
    readonly HappeningService _happenings;
    readonly FailureService _failures;
    string? _eventText;
    DateTime _eventUntil;
    string? _alternateShown;
    string? _divertReason;
    bool _showDivert;
    bool _demo;

    public TrackerApi Api => _api;
    public OverlayService Overlay => _overlay;
    public DesktopAlerts Alerts => _alerts;
    public Speaker Speaker => _speaker;
    Window IAppHost.Owner => this;
    public MeInfo? Me => _me;
    public HomeStep Step => CurrentStep();
    public CaptainPa Pa => _pa;
    public PushToTalk Ptt => _ptt;

    public void Notice(string message) => Say(message);

    public void OpenSite(string path) =>
        OpenInBrowser(new Uri(new Uri(_me?.SiteUrl ?? AppData.Server.AbsoluteUri), path).AbsoluteUri);

    public void OpenUrl(string url) => OpenInBrowser(url);

    public Task RefreshMeAsync() => RefreshAsync();

    public void SignOut() => SignOut_Click(this, new RoutedEventArgs());

    public MainWindow()
    {
        InitializeComponent();
        BuildRail();
        _pa = new CaptainPa(_speaker);
        _ptt = new PushToTalk(Dispatcher) { Binding = _speaker.Settings.PaButton };
        _ptt.Pressed += PaPressed;
        _ptt.Released += PaReleased;
        _radio = new PushToTalk(Dispatcher) { Binding = _speaker.Settings.RadioButton };
        // Notes are stamped with the sim's sample time when there is one, and with the wall clock
        // before any sample has arrived.
        _atc = new AtcService(_speaker, _pa, _api, (kind, value) =>
            _session?.Note(_last?.At ?? DateTimeOffset.UtcNow, kind, value));
        _crewAtc = new CrewAtc(_speaker, _pa, _api);
        _failures = new FailureService(_speaker);
        _happenings = new HappeningService(_api, _speaker, _atc,
            () => Cabin, text => Dispatcher.BeginInvoke(() => EventMessage(text)), _failures,
            (kind, value) => _session?.Note(_last?.At ?? DateTimeOffset.UtcNow, kind, value));
        _atc.FirstOfficerSaid += (text, alert) =>
        {
            if (alert)
            {
                // The continuation swallows a failed chime, so it is not left as an unobserved
                // task fault.
                _speaker.ChimeAsync(true, VoiceRole.Captain).ContinueWith(_ => { }, TaskScheduler.Default);
                _alerts.Notify("First officer", text);
            }
        };
        _atc.FirstOfficerPa += kind => Cabin.AnnounceAsync(kind, _api, _me?.Booking, _last, true);
        _atc.ControlChanged += on =>
        {
            // First officer control marks the session as unattended and records it in the flight
            // log.
            if (_session != null) { _session.Unattended = on; _session.Note(_last?.At ?? DateTimeOffset.UtcNow, "fo_control", on ? "on" : "off"); }
            _happenings.Paused = on;
            UpdateView();
        };
        _radio.Pressed += () =>
        {
            // A press goes to the flight's own controller while tracking, and otherwise to the
            // crew seat only when its flight is live.
            if (_session != null) _atc.RadioDown();
            else if (_crewAtc.Live) _crewAtc.RadioDown();
        };
        _radio.Released += () =>
        {
            // The release goes to both, because either may have been keyed by the press.
            _atc.RadioUpAsync(_last?.At ?? DateTimeOffset.UtcNow);
            _crewAtc.RadioUpAsync();
        };
        Activated += Window_Activated;
        _clockTimer.Tick += (_, _) => UpdateStrip();
        _overlay = new OverlayService(ct => _api.OverlayAsync(ct), Path.Combine(AppData.Folder, "overlay.json"));
        // The sim client fires on its own thread, so hop over to the UI's.
        _sim.Sample += s => Dispatcher.BeginInvoke(() => OnSample(s));
        _sim.ConnectionChanged += name => Dispatcher.BeginInvoke(() =>
        {
            _simName = name;
            UpdateView();
        });
        _sendTimer.Tick += async (_, _) => await SendAsync();
        _refreshTimer.Tick += async (_, _) => await RefreshAsync();
        _alerts.Clicked += () =>
        {
            BringBack();
            Show("alerts");
        };
        _alerts.OpenRequested += BringBack;
        _alerts.ExitRequested += ExitApp;
        // On a Windows logoff or shutdown, closing the window really exits instead of hiding it in
        // the tray.
        Application.Current.SessionEnding += (_, _) => _exiting = true;
    }

    /// <summary>Brings the window back from the tray.</summary>
    public void BringBack()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    void ExitApp()
    {
        // A live flight needs confirmation, because time while the tracker is closed is not
        // counted.
        if (_session != null)
        {
            BringBack();
            if (!Dialog.Confirm(this, "Flight in progress",
                "A flight is being recorded. If you exit the tracker, nothing's lost as long as you reopen it, but time while it's closed won't count.",
                "Exit anyway", "Keep running", destructive: true))
                return;
        }
        _exiting = true;
        Application.Current.Shutdown();
    }

    // --- Starting up -------------------------------------------------------

    public async Task PrepareAsync()
    {
        try { await StartUpAsync(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Say("Something went wrong while starting. Check your connection, then close the tracker and open it again.");
        }
    }

    async Task StartUpAsync()
    {
        if (!Environment.GetCommandLineArgs().Contains("--no-sim")) _sim.Start();

        _api.Token = TokenStore.Load();
        if (_api.Token == null)
        {
            ShowSignIn();
            return;
        }
        ShowMain();
        _session = FlightSession.Resume(_api, AppData.FlightFile);
        await RefreshAsync();
        // A saved token the site no longer takes has just put the sign-in screen up.
        if (_api.Token == null) return;
        CheckForUpdateAsync();

        var commandLine = Environment.GetCommandLineArgs();
        var startPage = Array.IndexOf(commandLine, "--page");
        // --page is honoured only on the test channel, and only when a value follows it. Otherwise
        // the app opens on home.
        await ShowAsync(AppData.Test && startPage >= 0 && startPage + 1 < commandLine.Length
            ? commandLine[startPage + 1] : "home");
        // Test hook: preview a screen with sample data instead of live data.
        // On the test channel only, since it throws away real information.
        var demo = Array.IndexOf(commandLine, "--demo");
        // The demo needs --no-sim as well, so a live sim never feeds into a demo flight.
        if (AppData.Test && commandLine.Contains("--no-sim") && demo >= 0 && demo + 1 < commandLine.Length)
        {
            if (commandLine[demo + 1] == "flight") await StartDemoFlightAsync();
            else ShowDemo(commandLine[demo + 1]);
        }
    }

    /// <summary>Test only: flies a made-up leg from London Heathrow to Edinburgh, with
    /// <c>--no-sim</c> <c>--demo flight</c>. It asks the site for the airports, but
    /// the flight itself goes to <see cref="DemoFlightApi"/> instead of the website.</summary>
    async Task StartDemoFlightAsync()
    {
        try
        {
            var from = await _api.AirportAsync("EGLL")!;
            var to = await _api.AirportAsync("EGPH")!;
            var plan = new PlanInfo(
                "UMLAT1F UMLAT UL612 POL UN601 TLA TLA6C", "EGPF", 35000, 290, 55, 14000,
                "lb", "", 162, null);
            _atc.UseSimData = false;
            _atc.Shared = false;
            var eventArg = Array.IndexOf(Environment.GetCommandLineArgs(), "--event");
            // Call any preset out by name to make it land at once for a test; the
            // real rate still decides it, otherwise.
            _happenings.Demo(eventArg >= 0 && eventArg + 1 < Environment.GetCommandLineArgs().Length
                ? Environment.GetCommandLineArgs()[eventArg + 1] : null);
            _session = await FlightSession.StartAsync(new DemoFlightApi(), 0, "EEA1004",
                "Demo", "Boeing 737-800 (demo)", "B738", null);
            _demoBooking = new BookingInfo(
                0, "EEA1004", "EGLL", from.Name, "EGPH", to.Name, "G-EEBA", "B738",
                "Boeing 737-800", 290, 75, "flying", _session.State.FlightId, 0, "", plan, 0,
                "normal", "", to.Latitude, to.Longitude, to.ElevationFt, "", "", "", "", "",
                null, null, false, "", "", "offline", null);
            // Patched in right away as well, since refreshes re-apply _demoBooking only after this
            // point.
            if (_me != null) _me = _me with { Booking = _demoBooking };
            _simName = "Demo flight (no sim)";
            _demoSim = new DemoSim(from, to, 35000, () => _atc.Controller);
            _demoSim.Sample += s =>
            {
                OnSample(s);
                // The event line is held for its minute. Otherwise the demo's status line replaces
                // it on every sample. A sample that finished the demo has ended it within OnSample
                // (the demo's site answers at once), and the line saying so stays.
                if (_demoSim != null) Say(DateTime.UtcNow < _eventUntil ? _eventText : _demoSim.Status);
            };
            await ShowAsync("flight");
            _demoSim.Start();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ApiException)
        {
            Say("The demo flight needs the local site for its airports: " + ex.Message);
        }
    }

    /// <summary>Stops the fake aircraft and forgets its booking.</summary>
    void EndDemoFlight()
    {
        _demoSim?.Stop();
        _demoSim = null;
        _happenings.EndDemo();
        _demoBooking = null;
    }

    async Task CheckForUpdateAsync()
    {
        // Runs only for an installed copy. Each pass waits before checking again: 10 minutes while
        // an update is waiting for the flight to end, otherwise 4 hours.
        while (_updater.Installed)
        {
            var ready = false;
            try
            {
                ready = await _updater.CheckAsync();
                // Restart between flights only: closing mid-flight would discard
                // the session, and staff should not lose a leg to a software
                // update. The next restart picks it up instead.
                if (ready && _session == null)
                {
                    _updater.ApplyAndRestart();
                    break;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Updating is a convenience. A failed check must never cause a
                // user-visible error while they are doing something else.
            }
            // A ready update that was held back by a flight is checked again sooner, so it applies
            // soon after landing.
            await Task.Delay(ready ? TimeSpan.FromMinutes(10) : TimeSpan.FromHours(4));
        }
    }

    // --- Screens -----------------------------------------------------------

    void ShowSignIn()
    {
        _overlay.Stop();
        _sendTimer.Stop();
        _refreshTimer.Stop();
        _clockTimer.Stop();
        // Cleared so the overlay permission is asked again for the next pilot who signs in.
        _overlayChecked = false;
        _step = null;
        SignInPanel.Visibility = Visibility.Visible;
        MapHost.Visibility = Visibility.Collapsed;
        ShowFlownMap(false);
        PageScroll.Visibility = Visibility.Visible;
        MainPanel.Visibility = Visibility.Collapsed;
        PageHost.Visibility = Visibility.Collapsed;
        PageHost.Content = null;
        Rail.Visibility = Visibility.Collapsed;
        Strip.Visibility = Visibility.Collapsed;
        CodePanel.Visibility = Visibility.Collapsed;
        SignInButton.Visibility = Visibility.Visible;
        // A successful sign-in returns with the button still disabled; the next sign-in needs it.
        SignInButton.IsEnabled = true;
    }

    void ShowMain()
    {
        // Only resumed if stopped, so a second ShowMain does not start it twice.
        if (!_overlay.Running) _overlay.Resume();
        SignInPanel.Visibility = Visibility.Collapsed;
        MainPanel.Visibility = Visibility.Collapsed;
        PageHost.Visibility = Visibility.Visible;
        Rail.Visibility = Visibility.Visible;
        Strip.Visibility = Visibility.Visible;
        _page = "home";
        SyncNav("home");
        _sendTimer.Start();
        _refreshTimer.Start();
        _clockTimer.Start();
    }

    void Say(string? message)
    {
        Message.Text = message ?? "";
        Message.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>The line that explains what just happened to the aircraft or the
    /// flight. Held a little while, because the loop alone rewrites
    /// <see cref="Message"/> inside a second and would take it away before it was read.</summary>
    void EventMessage(string text)
    {
        _eventText = text;
        _eventUntil = DateTime.UtcNow.AddMinutes(1);
        Say(text);
    }

    static void OpenInBrowser(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    // --- Sign in -----------------------------------------------------------

    async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        Say(null);
        SignInButton.IsEnabled = false;
        try
        {
            var start = await _api.StartSignInAsync(Environment.MachineName);
            Code.Text = start.UserCode;
            CodePanel.Visibility = Visibility.Visible;
            SignInButton.Visibility = Visibility.Collapsed;
            _verifyUrl = start.VerifyUrl;
            OpenInBrowser(start.VerifyUrl);

            // The code is abandoned after the lifetime the site gave it. Each poll waits the
            // site's interval first, so the site is never polled sooner than it asked.
            var giveUp = DateTime.UtcNow.AddSeconds(start.ExpiresIn);
            while (DateTime.UtcNow < giveUp)
            {
                await Task.Delay(TimeSpan.FromSeconds(start.Interval));
                var got = await _api.PollSignInAsync(start.DeviceCode);
                if (got != null)
                {
                    _api.Token = got.Token;
                    TokenStore.Save(got.Token);
                    ShowMain();
                    await RefreshAsync();
                    Show("home");
                    return;
                }
            }
            Say("That code ran out. Try signing in again.");
        }
        catch (ApiException ex) when (ex.Error == "access_denied")
        {
            Say("Sign-in was cancelled on the website.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ApiException)
        {
            Say("Couldn't reach the website. Check your connection and try again.");
        }
        // Reached only when sign-in did not succeed: the code ran out, was refused, or the site
        // could not be reached. Success returns above.
        SignInButton.IsEnabled = true;
        SignInButton.Visibility = Visibility.Visible;
        CodePanel.Visibility = Visibility.Collapsed;
    }

    void OpenAgain_Click(object sender, RoutedEventArgs e)
    {
        if (_verifyUrl != null) OpenInBrowser(_verifyUrl);
    }

    async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        if (_session != null)
        {
            Say("Finish or stop this flight before signing out.");
            return;
        }
        try { await _api.SignOutAsync(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ApiException or SignedOutException)
        { }
        SignedOut();
    }

    /// <summary>Enter in the weather box looks up that station's report, on any
    /// screen.</summary>
    void WeatherBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        _weather ??= new WeatherWindow(this, _api, SignedOut);
        _ = _weather.LookUpAsync(WeatherBox.Text);
    }

    /// <summary>Closes the windows that belong to the signed-in pilot, forgets the
    /// token and goes back to the sign-in screen.</summary>
    void SignedOut()
    {
        _weather?.Close();
        _pages?.CloseChecklistWindow();
        _cabinWindow?.Close();
        _atcWindow?.Close();
        TokenStore.Clear();
        _api.Token = null;
        _me = null;
        ShowSignIn();
    }

    // --- Receiving from sim + telling the site -----------------------------

    void OnSample(SimSample sample)
    {
        _last = sample;
        if (_session != null)
        {
            _session.Feed(sample);
            _session.SetAtcModel(_sim.AtcModel);
            var booking = _me?.Booking;
            if (booking != null)
            {
                // The cabin starts listening the moment a leg is being flown.
                Cabin.Begin(_session, booking, sample.At);
                // A leg on the network is left to the live controller; anything
                // else gets the tracker's own air desk.
                if (!booking.OnNetwork) _atc.BeginAsync(_session.State.FlightId, booking);
            }
            // Declared first, so the cabin knows about an emergency before it is fed.
            Cabin.Emergency = _atc.Controller?.State.Emergency ?? false;
            // The emergency flag is set just before the feed so the cabin reacts to it on this
            // same sample.
            Cabin.Feed(sample, _session.Phase);
            _atc.CheckRide = _me?.Booking?.Kind == "check";
            _atc.SharedCockpit = _me?.Booking?.SharedCockpit ?? false;
            // Which type the sim is actually flying selects that type's own
            // radio work and callouts.
            _atc.AircraftTitle = _sim.Title;
            _atc.Feed(sample, _session.Phase, _session.Rough);
            // The first officer flying keeps the happenings quiet.
            _happenings.Paused = _atc.FoHasControl;
            // And the same loop lays a fault or a medical case on the air desk.
            _happenings.Feed(_session.State.FlightId, sample, _session.Phase);
            // The sample loop starts SendAsync without awaiting it. _sending keeps a completed
            // flight from being sent again by every sample that arrives while the first send is
            // still running.
            if (_session.Complete && !_sending) SendAsync();
        }
        else if (_me?.Seat != null)
        {
            // On the flight deck of someone else's flight: the seat is kept in
            // step with the sim, and the crew seat talks to its own controller
            // while that flight is live.
            SendPresenceAsync(sample);
            if (_me.Seat.Flying) _crewAtc.Tick();
            else _crewAtc.Stop();
        }
        // Out of the seat (left, or signed out), the crew radio lets the captain's flight go, so
        // the radio key no longer reaches it.
        else _crewAtc.Stop();
        UpdateView();
    }

    /// <summary>Phones in while a guest's seat is on the flight deck, and pulls the
    /// pilot's view again only when the answer could have changed something.</summary>
    async Task SendPresenceAsync(SimSample sample)
    {
        // At most one presence call per 30 seconds. The stamp is taken before the await, so
        // samples arriving while a call is still out are turned away rather than sending a second
        // one.
        if (DateTime.UtcNow - _lastPresence < TimeSpan.FromSeconds(30)) return;
        _lastPresence = DateTime.UtcNow;
        try
        {
            var answer = await _api.CrewPresenceAsync(sample.Lat, sample.Lon);
            // Left the deck, or the flight went live or stopped: only then does
            // the view need pulling again.
            if (!answer.Seat || answer.Live != _me?.Seat?.Flying)
                await RefreshAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException
            or TaskCanceledException or System.Text.Json.JsonException) { }
        catch (SignedOutException) { SignedOut(); }
    }

    // --- Starting and stopping ---------------------------------------------

    async void Start_Click(object sender, RoutedEventArgs e)
    {
        Say(null);
        var booking = _me?.Booking;
        if (booking == null) return;
        if (_simName == null || _last == null)
        {
            Say("Start the sim and load into your flight first.");
            return;
        }
        if (!_last.OnGround)
        {
            Say("Start tracking on the ground at " + booking.From + ".");
            return;
        }
        StartButton.IsEnabled = false;
        try
        {
            _session = await FlightSession.StartAsync(_api, booking.Id, booking.Flight, _simName, _sim.Title, _sim.AtcModel, AppData.FlightFile);
            await RefreshAsync();
        }
        catch (SignedOutException)
        {
            SignedOut();
        }
        catch (ApiException ex)
        {
            Say(ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Say("Couldn't reach the website. Check your connection and try again.");
        }
        StartButton.IsEnabled = true;
        UpdateView();
    }

    async void Stop_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        if (!Dialog.Confirm(this,
            "Stop tracking",
            "Stop tracking this flight? What's been recorded won't count, but you can report the flight by hand from Dispatch.",
            "Stop tracking", "Keep tracking", destructive: true))
            return;
        // Nothing to report for a demo flight that never reached the website.
        if (_demoSim != null)
        {
            // A demo flight never reached the site, so it is dropped locally without calling it.
            EndDemoFlight();
            _session = null;
            Cabin.End();
            _atc.End();
            await RefreshAsync();
            UpdateView();
            return;
        }
        try
        {
            // The saved session is deleted only after the site accepts the abandon. If that call
            // fails, the session and the local file stay and tracking continues.
            await _api.AbandonAsync(_session.State.FlightId);
            _session.Delete();
            _session = null;
            Cabin.End();
            _atc.End();
            await RefreshAsync();
        }
        catch (SignedOutException)
        {
            SignedOut();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ApiException)
        {
            Say("Couldn't reach the website, so tracking is still running. Try again in a moment.");
        }
    }

    async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    // --- Sending -----------------------------------------------------------

    async Task SendAsync()
    {
        if (_session == null || _sending) return;
        _sending = true;
        try
        {
            // Held in a local because the switch below sets _session to null, while the finished
            // page still needs this session's flight id and result.
            var session = _session;
            switch (await session.SendAsync())
            {
                case SendOutcome.Finished:
                    var booking = _me?.Booking;
                    // Cleared before the awaits below, so samples arriving meanwhile are no longer
                    // fed to the finished session.
                    _session = null;
                    Cabin.Finish();
                    _atc.End();
                    if (_demoSim != null) { EndDemoFlight(); ShowDemo("complete"); Say("Demo flight finished. Nothing was sent to the website."); }
                    else
                    {
                        await RefreshAsync();
                        await ShowCompleteAsync(session.State.FlightId, booking, session);
                    }
                    break;
                case SendOutcome.EndedOnSite:
                    // The flight was ended on the website, so it is over here too.
                    _session = null;
                    Cabin.End();
                    _atc.End();
                    await RefreshAsync();
                    Say("This flight was ended on the website, so tracking has stopped.");
                    break;
            }
        }
        catch (SignedOutException)
        {
            // Signing out keeps the flight file, which is why the message says the flight carries
            // on.
            SignedOut();
            Say("You've been signed out. Sign in again and your flight carries on.");
        }
        finally { _sending = false; }
        UpdateView();
    }

    // --- The flight screen -------------------------------------------------

    HomeStep CurrentStep() => NextStep.For(_me?.Booking?.Status, _me?.Booking?.Plan != null,
        _session != null, _simName != null && _last != null);

    void UpdateStrip()
    {
        StripDot.Fill = (Brush)FindResource(_simName != null ? "Up" : "Muted");
        // The add-on message is shown only when the sim runs but no add-on data arrives.
        StripSim.Text = _simName != null ? "Sim connected: " + _simName
            : _sim.NeedsAddOn ? "Sim running, no add-on yet" : "No sim";
        var booking = _me?.Booking;
        StripFlight.Text = booking != null
            ? $"{(_session != null ? "Tracking" : "Booked")} {booking.Flight}, {booking.From} to {booking.To}"
            : _me?.Seat is { } seat ? $"Co-pilot on {seat.Flight}, {seat.From} to {seat.To}" : "";
        // The hold time is shown only for a booking not yet flown that still has minutes left.
        StripBooking.Text = booking != null && booking.Status == "booked" && booking.ExpiresInMinutes > 0
            ? "Held for " + Ui.Time(booking.ExpiresInMinutes) : "";
        StripOverlay.Text = _overlay.Running ? "Overlay on" : "";
        StripClock.Text = DateTime.UtcNow.ToString("HH:mm") + "Z";
    }

    void UpdateView()
    {
        UpdateStrip();
        // While a demo screen is up, only the strip updates. The rest of the view keeps its sample
        // data.
        if (_demo) return;
        UpdateCabin();

        // Home shows the next step; when it moves on, home is rebuilt to match.
        if (_me?.Pilot != null)
        {
            var step = CurrentStep();
            // The first step after sign-in only records the step. Later changes rebuild home, and
            // only if home is showing.
            if (step != _step)
            {
                var first = _step == null;
                _step = step;
                if (!first && _page == "home") Show("home");
            }
        }

        if (_alertsLabel != null)
            _alertsLabel.Text = _me != null && _me.Unread > 0 ? $"Alerts ({_me.Unread})" : "Alerts";

        SimLine.Text = _simName != null
            ? _last != null
                ? $"Connected to the sim. {(_last.Paused ? "Paused. " : "")}{_last.AltFt:0} ft, {_last.GroundSpeedKt:0} kt."
                : "Connected to the sim. Load into a flight."
            : _sim.NeedsAddOn
                ? "The sim is running, with nothing from the Skyvale add-on yet. Check it's installed in Settings, and load into a flight."
                : "Waiting for Microsoft Flight Simulator…";

        var booking = _me?.Booking;
        // The destination is applied only when the booking is the one this session was started
        // for, so another booking's coordinates are never used.
        if (_session != null && booking != null && booking.ToLat is { } toLat && booking.ToLon is { } toLon
            && booking.Id == _session.State.BookingId)
            _session.SetDestination(toLat, toLon, booking.ToElevationFt);

        _overlay.Report(_session != null && booking != null && _last != null
            ? new OverlayData(
                booking.Flight,
                booking.From,
                booking.To,
                booking.TypeName,
                (int)Math.Round(_last.AltFt),
                (int)Math.Round(_last.GroundSpeedKt),
                _last.Paused ? "paused" : PhaseName(_session.Phase),
                _session.LandingFpm,
                (int)Math.Round(_last.IasKt),
                (int)Math.Round(_last.Heading) % 360,
                (int)Math.Round(_last.VerticalFpm / 10.0) * 10,
                _session.ActiveSeconds / 60)
            : null);

        BookingEyebrow.Text = booking == null ? "FLIGHT" : (_session != null ? "TRACKING" : "BOOKED") + " " + booking.Flight;
        BookingTitle.Text = booking == null ? "No flight booked" : booking.From + " to " + booking.To;
        BookingLine.Text = booking == null
            ? "Book a leg on the Dispatch screen, then come back here."
            : $"{booking.Aircraft}, {booking.TypeName}. {booking.DistanceNm:N0} nm, about {booking.Estimate / 60}h {booking.Estimate % 60:00}m."
                + (booking.Kind == "check" ? " Check ride: fly a " + booking.TypeName + " in the sim. " + booking.Limits
                    : booking.Kind == "ferry" ? " Ferry flight for a maintenance check." : "")
                + (booking.DepartsUtc == "" ? "" : $" Departing {booking.DepartsUtc} UTC, due in at {booking.ArrivesUtc} UTC.");

        UpdateDivertCard(booking);

        var tracking = _session != null;
        FlightDim.Opacity = tracking ? 0.35 : 0;
        StartButton.Visibility = !tracking && booking?.Status is "booked" or "flying"
            ? Visibility.Visible : Visibility.Collapsed;
        StartButton.Content = booking?.Status == "flying" ? "Carry on tracking" : "Start tracking";
        StopButton.Visibility = tracking ? Visibility.Visible : Visibility.Collapsed;

        var showGauges = _session != null && _last != null;
        if (_session is { } session)
        {
            var waiting = session.Waiting > 0 ? $" {session.Waiting} readings waiting to send." : "";
            FlightStatus.Text = "It finishes by itself once you've parked with the brake on." + waiting;
            if (_last is { } sample)
            {
                var remaining = booking != null && booking.ToLat is { } lat && booking.ToLon is { } lon
                    ? FlightRecorder.NauticalMiles(sample.Lat, sample.Lon, lat, lon)
                    : double.MaxValue;
                // A leg is identified by the session object and the destination coordinates. A new
                // session or a diversion to another airport starts the progress bar again from
                // zero.
                var leg = (session, booking?.ToLat, booking?.ToLon);
                // Reference equality on purpose: a resumed or restarted flight is a new session
                // object and must not inherit the old bar position.
                var sameLeg = ReferenceEquals(_furthest.Leg.Session, session)
                    && _furthest.Leg.Lat == leg.ToLat && _furthest.Leg.Lon == leg.ToLon;
                // The furthest fraction so far is passed in, so the bar never moves backwards on
                // the same leg. A different leg passes 0.
                var progress = FlightProgress.Fraction(session.Phase, remaining, booking?.DistanceNm ?? 0,
                    sameLeg ? _furthest.Fraction : 0);
                _furthest = (leg, progress);
                DrawGauges(session.Phase, sample.Paused, sample, progress, session.ActiveSeconds, session.FuelUsedLb);
            }
        }
        else
        {
            FlightStatus.Text = booking?.Status == "reported" ? "Sent, and waiting for staff to check it."
                : booking == null ? "Nothing to track yet." : "Load into your flight, then start tracking on the ground.";
        }

        if (!showGauges)
        {
            PhaseText.Text = "";
            RouteLine.Visibility = Visibility.Collapsed;
            StageBar.Visibility = Visibility.Collapsed;
            GaugeRow.Visibility = Visibility.Collapsed;
        }
    }

    static string PhaseName(FlightPhase phase) => phase switch
    {
        FlightPhase.Preflight => "at the gate",
        FlightPhase.TaxiOut => "taxiing out",
        FlightPhase.Takeoff => "taking off",
        FlightPhase.Climb => "climbing",
        FlightPhase.Cruise => "in the cruise",
        FlightPhase.Descent => "descending",
        FlightPhase.Landing => "landing",
        FlightPhase.TaxiIn => "taxiing in",
        FlightPhase.Approach => "on approach",
        FlightPhase.GoAround => "going around",
        _ => "parked",
    };

    // --- Diverting ---------------------------------------------------------

    void DivertToggle_Click(object sender, RoutedEventArgs e)
    {
        _showDivert = !_showDivert;
        UpdateView();
        if (_showDivert) DivertCard.BringIntoView();
    }

    // The passengers' side of the flight: watching the leg for the small things
    // it brings, and the announcements they and the PA push asks for.

    void UpdateCabin()
    {
        var director = _session == null ? null : _cabinService?.Director;
        CabinCard.Visibility = director is { HasPassengers: true } ? Visibility.Visible : Visibility.Collapsed;
        if (director is not { HasPassengers: true }) return;

        CabinStatus.Text = director.Status;
        var people = director.People;
        var latest = director.State.Comments.LastOrDefault();
        CabinLine.Text = $"{people.Passengers.Count} passengers, mood {director.Mood}%. "
            + $"Your purser is {people.Purser.Name}."
            + (latest == null ? "" : " " + latest.Text)
            + (!_speaker.Pack.Ready ? " Install the voices in Settings to hear the crew." : !_speaker.Settings.CabinOn ? " Cabin sound is off in Settings." : "");

        CabinSkipButton.Content = director.CaptainGo ?? "";
        // Boarding and deboarding get the full button; every other call the
        // quieter one.
        CabinSkipButton.Style = FindResource(director.CaptainGo is "Start boarding" or "Start deboarding"
            ? "Small" : "SmallGhost") as Style;
        CabinSkipButton.Visibility = director.CaptainGo == null ? Visibility.Collapsed : Visibility.Visible;
    }

    void PaPressed()
    {
        // The PA opens only during a tracked flight with passengers aboard.
        if (_session == null || _cabinService?.Director is not { HasPassengers: true }) return;
        try
        {
            _pa.Start();
            _speaker.PlayChimeAsync();
            CabinStatus.Text = "On the PA...";
        }
        catch (Exception)
        {
            // A microphone that cannot be opened is the user's problem, and the
            // keyboard announcement path is still there, so just say what failed.
            Say("The microphone couldn't be opened. Check it in Settings, under Voices.");
        }
    }

    async void PaReleased()
    {
        // Ignores a release whose press never started a recording, for example when the guard
        // above turned it away.
        if (!_pa.Recording) return;
        var speech = _pa.Stop();
        // The cabin hears it whether or not it is recognised; a failed playback is swallowed as the chime's is.
        _ = _speaker.PlayPaAsync(speech).ContinueWith(_ => { }, TaskScheduler.Default);
        UpdateCabin();
        var phase = _session?.Phase ?? FlightPhase.Preflight;
        try
        {
            // Only a recognised announcement is counted. A null result leaves the cabin unchanged.
            if (await _pa.HandleAsync(speech, phase) is { } kind)
            {
                Cabin.MarkAnnounced(kind, _last);
                UpdateCabin();
            }
        }
        catch (Exception ex)
        {
            Say("Speech recognition failed (" + ex.Message + "), so that announcement wasn't counted.");
        }
    }

    CabinWindow? _cabinWindow;
    /// <summary>Opens (or brings forward) the cabin window: everything that has been
    /// said, and the keyboard path to each announcement.</summary>
    void CabinWindow_Click(object sender, RoutedEventArgs e)
    {
        if (_cabinWindow != null) { _cabinWindow.Activate(); return; }
        _cabinWindow = new CabinWindow(this, CabinContext,
            kind => Cabin.AnnounceAsync(kind, _api, _me?.Booking, _last, false),
            () => Cabin.Go(_last));
        _cabinWindow.Closed += (_, _) => _cabinWindow = null;
        _cabinWindow.Show();
    }

    void CabinSkip_Click(object sender, RoutedEventArgs e)
    {
        Cabin.Go(_last);
        UpdateView();
    }

    /// <summary>Opens (or brings forward) the checklist window so staff can tick
    /// steps off as they're done.</summary>
    void Checklist_Click(object sender, RoutedEventArgs e) =>
        _pages?.OpenChecklistWindowAsync();

    // --- Progress bar ------------------------------------------------------

    void DrawStages(FlightPhase phase)
    {
        // The stage labels are made once, and later calls only restyle them.
        if (StageBar.Children.Count == 0)
            foreach (var name in FlightProgress.Stages)
                StageBar.Children.Add(new TextBlock
                {
                    Text = name, FontSize = 12, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.NoWrap
                });

        var current = FlightProgress.Stage(phase);
        for (var i = 0; i < StageBar.Children.Count; i++)
        {
            var label = (TextBlock)StageBar.Children[i];
            label.FontWeight = i == current ? FontWeights.Bold : FontWeights.Medium;
            // The current stage is gold, past stages use normal text and stages still ahead are
            // muted.
            label.Foreground = (Brush)FindResource(i == current ? "Gold" : i < current ? "Text" : "Muted");
        }
    }

    void DrawGauges(FlightPhase phase, bool paused, SimSample s, double progress, int activeSeconds, int? fuelUsedLb)
    {
        PhaseText.Text = paused ? "Paused" : FlightProgress.Label(phase);
        RouteLine.Visibility = Visibility.Visible;
        StageBar.Visibility = Visibility.Visible;
        GaugeRow.Visibility = Visibility.Visible;

        RouteLine.Progress = progress;

        DrawStages(phase);

        // 45,000 ft is full scale, so 37,000 ft fills about 0.82 of the arc.
        AltitudeGauge.Fraction = s.AltFt / FlightProgress.TopAltitudeFt;
        AltitudeValue.Text = $"{s.AltFt:N0}";
        // Less than 100 fpm either way counts as level.
        AltitudeNote.Text = Math.Abs(s.VerticalFpm) < 100 ? "Level"
            : s.VerticalFpm > 0 ? "Climbing" : "Descending";

        // The gauge shows ground speed; the indicated airspeed goes in the note
        // below it.
        SpeedGauge.Fraction = s.GroundSpeedKt / FlightProgress.TopSpeedKt;
        SpeedValue.Text = $"{s.GroundSpeedKt:N0}";
        SpeedNote.Text = $"{s.IasKt:N0} kt indicated";

        HeadingGauge.Heading = s.Heading;
        // The modulo turns a rounded 360 back into 000. For example, 359.6 rounds to 360 and shows
        // as 000°.
        HeadingValue.Text = $"{(int)Math.Round(s.Heading) % 360:000}°";

        var activeTime = TimeSpan.FromSeconds(activeSeconds);
        // Whole hours are shown with no upper limit. For example, 4320 s is "1h 12m".
        TimeValue.Text = $"{(int)activeTime.TotalHours}h {activeTime.Minutes:00}m";
        // Rounded to the nearest 10 fpm. For example, 1234 shows as 1,230 and -1236 as -1,240.
        VerticalValue.Text = $"{(int)Math.Round(s.VerticalFpm / 10.0) * 10:N0} fpm";
        // Pounds to kilograms. For example, 6240 lb × 0.45359237 ≈ 2,830 kg. Null means no fuel
        // figure yet.
        FuelValue.Text = fuelUsedLb is { } lb ? $"{lb * 0.45359237:N0} kg" : "Not yet";
    }

    async Task ShowCompleteAsync(int flightId, BookingInfo? booking, FlightSession session)
    {
        _pages ??= new Pages(this);
        // Uses the same ticket counter as ShowAsync, so leaving the finished page before it loads
        // cancels its display.
        var ticket = ++_showing;
        _page = "complete";
        Say(null);
        SyncNav("flight");
        MapHost.Visibility = Visibility.Collapsed;
        ShowFlownMap(false);
        PageScroll.Visibility = Visibility.Visible;
        MainPanel.Visibility = Visibility.Collapsed;
        PageHost.Visibility = Visibility.Visible;
        var page = await _pages.FlightCompleteAsync(
            flightId,
            session.State.Flight,
            booking?.From ?? "",
            booking?.To ?? "",
            booking?.ToName ?? "",
            session.Result);
        if (ticket == _showing)
        {
            PageHost.Content = page;
            PageScroll.ScrollToTop();
        }
    }

    /// <summary>Test harness: put one of the screens on show straight away, with
    /// sample data instead of waiting for a sim connection and a booking.
    /// Development tooling only, since it throws away whatever was there and is
    /// tied to the test channel by its caller.</summary>
    void ShowDemo(string which)
    {
        _pages ??= new Pages(this);
        _demo = true;
        // Fixed sample result used for the demo finished screen only.
        var delivered = new FinishResult("accepted", null, null, null, 0, -2, 94, null, null, null);
        if (which == "home" && _me != null)
        {
            _me = _me with
            {
                Booking = new BookingInfo(
                    1, "EEA2417", "EGNX", "East Midlands", "LEMD", "Madrid",
                    "G-EEBA", "B738", "Boeing 737-800", 720, 115, "booked", null, 0, "", null, 0,
                    "normal", "", null, null, 0, "15:30", "", "", "", "",
                    null, null, false, "", "", "offline", null),
            };
            Show("home");
            return;
        }
        if (which == "complete")
        {
            SyncNav("flight");
            _page = "complete";
            // The demo flight finishes on the flight screen, so the page host is put back up, as
            // ShowCompleteAsync does.
            MapHost.Visibility = Visibility.Collapsed;
            PageScroll.Visibility = Visibility.Visible;
            MainPanel.Visibility = Visibility.Collapsed;
            PageHost.Visibility = Visibility.Visible;
            PageHost.Content = _pages.FlightCompleteView("EEA2417", "EGNX", "LEMD", "Adolfo Suárez Madrid-Barajas", delivered,
                new FlightReportInfo(
                    new LandingDetail(142, 138, 141, 1.5, 3.2, 0),
                    new ProcedureResult(100, []),
                    new FlightGrade(100, "A+", 100, 100, null, null, null),
                    null, null, null, null),
                new PilotRating("A", 95, 13), 0, () => { });
            return;
        }
        // Put the flown map away before showing the flight screen.
        ShowFlownMap(false);
        _page = "flight";
        SyncNav("flight");
        PageHost.Visibility = Visibility.Collapsed;
        MainPanel.Visibility = Visibility.Visible;
        BookingEyebrow.Text = "TRACKING EEA2417";
        BookingTitle.Text = "EGNX to LEMD";
        BookingLine.Text = "G-EEBA, Boeing 737-800";
        DrawGauges(FlightPhase.Cruise, false, new SimSample
        {
            AltFt = 37000, GroundSpeedKt = 452, IasKt = 268, Heading = 196, VerticalFpm = 20
        }, 0.6, 4320, 6240);
        FlightStatus.Text = "It finishes by itself once you've parked.";
        SimLine.Text = "Connected to the sim. Everything has reached the website.";
        DivertToggle.Visibility = Visibility.Visible;
        StopButton.Visibility = Visibility.Visible;
        StartButton.Visibility = Visibility.Collapsed;
        FlightDim.Opacity = 0.35;
    }

    // --- Diverting ---------------------------------------------------------

    void UpdateDivertCard(BookingInfo? booking)
    {
        // The divert controls appear only while this exact flight is flying on a booked leg, not
        // on a free flight.
        var flying = _session != null && booking?.Status == "flying"
            && booking.FlightId == _session.State.FlightId && !booking.IsFree;
        DivertToggle.Visibility = flying ? Visibility.Visible : Visibility.Collapsed;
        DivertCard.Visibility = flying && _showDivert ? Visibility.Visible : Visibility.Collapsed;
        if (!flying)
        {
            // Once the flight is no longer flying, the card resets: it closes, and the next flight
            // reloads the alternate.
            _alternateShown = null;
            _showDivert = false;
            return;
        }

        // The box is refreshed from the booking only when the saved alternate changed and the
        // pilot is not typing in it. Otherwise a refresh would wipe a half-typed ident.
        if (_alternateShown != booking!.Alternate && !AlternateBox.IsKeyboardFocused)
        {
            AlternateBox.Text = booking.Alternate;
            _alternateShown = booking.Alternate;
        }

        // The reason chips are built once, from the first booking that has reasons, and kept after
        // that. Rebuilding them would lose the chosen chip.
        if (ReasonChips.Children.Count == 0)
            foreach (var reason in booking.DivertReasons ?? [])
                ReasonChips.Children.Add(Ui.Chip(reason.Label, "divert", false, () => _divertReason = reason.Key));

        var diverted = booking.DivertedFrom != "";
        CancelDivertButton.Visibility = diverted ? Visibility.Visible : Visibility.Collapsed;

        // Airborne phases only. A diversion cannot be declared on the ground, during takeoff or
        // after landing.
        var airborne = _session!.Phase is FlightPhase.Climb or FlightPhase.Cruise or FlightPhase.Descent
            or FlightPhase.Approach or FlightPhase.GoAround;
        DeclareButton.IsEnabled = airborne;
        DivertLine.Text = diverted
            ? $"Diverting to {booking.To} instead of {booking.DivertedFrom}: {booking.DivertReason}. Land there and it counts, and you and the aircraft end up there."
            : airborne
                ? "If you need to land somewhere else, enter the airport below, choose a reason and declare it. Your destination changes and the diversion is logged."
                : "You can declare a diversion once you're in the air.";
    }

    /// <summary>Runs a diversion action and reports the outcome without disturbing
    /// the flight screen. The next status refresh carries the booking's new state,
    /// so the banner and sim position update on their own.</summary>
    async Task DivertActionAsync(Func<int, Task> action, string done)
    {
        // Captured once, so the flight id comes from the session that was live when the action
        // began.
        var session = _session;
        if (session == null) return;
        try
        {
            await action(session.State.FlightId);
            await RefreshAsync();
            Say(done);
        }
        catch (ApiException ex)
        {
            // Field errors from the site are shown, joined, in preference to the general message.
            Say(ex.Errors.Count > 0 ? string.Join(" ", ex.Errors.Values) : ex.Message);
        }
        catch (SignedOutException)
        {
            Say("You've been signed out, so that wasn't saved. Sign in again and your flight carries on.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Say("Couldn't reach the website, so that wasn't saved. Try again.");
        }
    }

    async void SaveAlternate_Click(object sender, RoutedEventArgs e)
    {
        var ident = AlternateBox.Text.Trim();
        // Cleared so the next refresh always writes back the alternate the site actually stored,
        // even if it matches the old one.
        _alternateShown = null;
        await DivertActionAsync(id => _api.SetAlternateAsync(id, ident), "Alternate saved.");
        Keyboard.ClearFocus();
    }

    async void Declare_Click(object sender, RoutedEventArgs e)
    {
        var ident = AlternateBox.Text.Trim().ToUpperInvariant();
        if (ident == "" || _divertReason == null)
        {
            Say("Enter the airport you're diverting to and choose a reason.");
            return;
        }
        var label = _me?.Booking?.DivertReasons?
            .FirstOrDefault(r => r.Key == _divertReason)?.Label ?? _divertReason;
        // Checked before sending, not reported afterwards: once the site has
        // accepted the new destination, "cancel" would have to call it back.
        if (!Dialog.Confirm(this,
            "Declare a diversion",
            $"Divert to {ident} because of: {label}?\n\nYour destination changes to {ident} and the diversion is logged. You can change it or cancel it while you're still in the air.",
            "Declare diversion", "Keep flying", destructive: true))
            return;
        // Copied before the await, so a chip clicked while the request is out does not change what
        // is sent.
        var chosen = _divertReason;
        await DivertActionAsync(id => _api.DivertAsync(id, ident, chosen), $"Diverting to {ident}.");
    }

    async void CancelDivert_Click(object sender, RoutedEventArgs e)
    {
        if (Dialog.Confirm(this,
            "Cancel the diversion",
            "Go back to your booked destination?",
            "Cancel the diversion", "Keep diverting"))
            await DivertActionAsync(id => _api.CancelDiversionAsync(id), "Diversion cancelled.");
    }

    /// <summary>Pulls the latest booking and staff view. A failure here must never
    /// take the flight down: tracking is what matters, and the page re-fetches.</summary>
    async Task RefreshAsync()
    {
        try
        {
            _me = await _api.MeAsync();
            // On the demo flight the fake booking wins over whatever the site
            // thinks is booked, so home and the flight screen agree.
            if (_demoBooking != null && _me != null) _me = _me with { Booking = _demoBooking };
            // Whether this is a free flight is settled here, while no flight is
            // being tracked or for the booking a resumed flight belongs to,
            // rather than on whichever screen is showing.
            if (_session == null || _session.State.BookingId == _me?.Booking?.Id) _api.Free = _me?.Booking?.IsFree == true;
            UpdateView();
            await CheckOverlayLinkAsync();
            // Desktop alerts for anything new the site has for this pilot.
            if (_me?.Pilot != null)
                await _alerts.CheckAsync(_api, _me, IsActive && WindowState != WindowState.Minimized, _session != null);
        }
        catch (SignedOutException)
        {
            // A sign-out is acted on here only when no flight is being recorded. A live flight
            // keeps tracking and the pilot can sign in again later.
            if (_session == null) SignedOut();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or ApiException) { }
    }

    // --- The navigation rail ----------------------------------------------

    readonly List<RadioButton> _rail = [];
    bool _navigating;
    string _page = "home";
    /// Refreshes the still of the flown map while it is on screen. A few seconds
    /// is plenty for a map.
    readonly DispatcherTimer _flownTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    int _showing;
    HomeStep? _step;
    bool _awaitingPlan;
    TextBlock? _alertsLabel;
    RadioButton? _overlayLink;
    bool _overlayChecked;
    PlannerWindow? _planner;

    /// The live world map, made once and kept, because the renderer's runtime is a
    /// limited supply — rebuilt every time the pilot opened Map, one of them was
    /// eventually refused and the screen broke.
    LiveMapView? _liveMap;
    /// Set when the world map could not be made at all, so it is not asked for again.
    bool _liveMapFailed;
    /// The flown map. Built once and kept, like the live map, for the same reason.
    LiveMapView? _flownMap;
    bool _flownFailed;
    /// The slot in the page the flown map is laid over.
    Border? _flownSlot;
    Image? _flownShot;
    /// The last still of the flown map, shown while the next one is fetched.
    ImageSource? _flownLast;

    /// Which card of the page to open on, for a page with more than one.
    string? _scrollTo;

    /// Opens a screen on a named card, once the page is laid out so the card is
    /// where it will stay.
    public void ShowAt(string page, string card)
    {
        _scrollTo = card;
        // Set before Show, because ShowAsync takes it and clears it once the page has loaded.
        Show(page);
    }

    void ScrollToCard(UIElement content, string card)
    {
        var heading = (Style)FindResource("Heading");
        var headed = Descendants(content)
            .OfType<TextBlock>()
            .FirstOrDefault(t => t.Text == card && t.Style == heading);
        if (headed == null) return;

        // Scroll to the outermost border around the heading, so the whole card
        // comes into view; a bare heading is its own target.
        FrameworkElement target = headed;
        // Walks up to the page root, keeping the last Border met, which is the outermost one
        // around the heading.
        for (DependencyObject? d = headed; d != null && d != content; d = VisualTreeHelper.GetParent(d))
            if (d is Border)
                target = (FrameworkElement)d;

        // The offset is relative to the viewport, so the current scroll offset is added to get a
        // content position. 16 is subtracted so the card does not sit tight against the top edge,
        // clamped at 0.
        var at = target.TranslatePoint(new Point(0, 0), PageScroll).Y + PageScroll.VerticalOffset;
        PageScroll.ScrollToVerticalOffset(Math.Max(0, at - 16));
    }

    internal static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var d in Descendants(child)) yield return d;
        }
    }

    /// The signed-in token, for the maps' own requests.
    string? StaffToken() => _api.Token;

    /// The renderer refused the flown map, so its slot goes and the page carries
    /// on without it.
    void FlownMapFailed()
    {
        _flownFailed = true;
        if (_flownSlot != null) _flownSlot.Visibility = Visibility.Collapsed;
        ShowFlownMap(false);
    }

    /// The renderer refused the live map; the map page is shown again without it.
    void LiveMapFailed()
    {
        _liveMapFailed = true;
        if (_page == "map") Show("map");
    }

    /// <summary>A slot in the page for the flown map; the map itself is laid over
    /// it. Null when the map can't be shown.</summary>
    public UIElement? FlownMapSlot()
    {
        // Null also when signed out or when the WebView2 runtime is missing, so the page simply
        // leaves the slot out.
        if (_flownFailed || _me?.Pilot == null || !PlannerWindow.RuntimeAvailable()) return null;
        if (_flownMap == null)
        {
            _flownMap = new LiveMapView(AppData.Server, StaffToken, OpenInBrowser,
                FlownMapFailed, "/airline/map/flown/app", "/api/airline/flown");
            HomeMapHost.Child = _flownMap;
            // These handlers are attached only when the map is first created, so they are never
            // attached twice.
            _flownTimer.Tick += async (_, _) => await SnapFlownAsync();
            PageScroll.ScrollChanged += (_, _) => PlaceFlownMap();
        }
        var loading = Ui.Text("Loading your map…", true);
        loading.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        loading.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        _flownShot = new Image { Stretch = Stretch.Fill, Source = _flownLast };
        var grid = new Grid();
        grid.Children.Add(loading);
        grid.Children.Add(_flownShot);
        var slot = new Border
        {
            Height = 280,
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.FromRgb(0x0A, 0x14, 0x30)),
            Child = grid,
        };
        // A laid-out size, not a fixed one: the page reflows with the window, and
        // the live picture has to follow it.
        slot.Loaded += (_, _) =>
        {
            _flownSlot = slot;
            // Deferred to Loaded priority, so the slot position is read after layout has finished.
            Dispatcher.BeginInvoke(PlaceFlownMap, DispatcherPriority.Loaded);
        };
        slot.SizeChanged += (_, _) => PlaceFlownMap();
        slot.Unloaded += (_, _) =>
        {
            // Checked against this slot because a newly built home page can load its slot before
            // the old one unloads. The new slot must not be cleared by the old one's Unloaded
            // event.
            if (ReferenceEquals(_flownSlot, slot)) { _flownSlot = null; ShowFlownMap(false); }
        };
        return slot;
    }

    /// <summary>Lays the live map over its slot in the page, and hides it when the
    /// slot is not wholly in view or the page itself is hidden.</summary>
    void PlaceFlownMap()
    {
        var slot = _flownSlot;
        if (slot == null || !slot.IsLoaded || !slot.IsVisible || slot.ActualWidth <= 0
            || PageScroll.Visibility != Visibility.Visible)
        {
            ShowFlownMap(false);
            return;
        }
        var at = slot.TranslatePoint(new Point(0, 0), PageScroll);
        // The renderer is drawn over the page rather than clipped by it. It is shown only when the
        // whole slot is inside the viewport; a partly scrolled slot hides it and leaves the still
        // image in view.
        if (at.Y < 0 || at.Y + slot.ActualHeight > PageScroll.ViewportHeight)
        {
            ShowFlownMap(false);
            return;
        }
        HomeMapHost.Margin = new Thickness(at.X, at.Y, 0, 0);
        HomeMapHost.Width = slot.ActualWidth;
        HomeMapHost.Height = slot.ActualHeight;
        HomeMapHost.Visibility = Visibility.Visible;
        _flownTimer.Start();
    }

    // The renderer is drawn over the page rather than in it, so the slot shows a
    // still of the map, refreshed while the map is on screen.
    async Task SnapFlownAsync()
    {
        // Skips snapshots while the map is hidden, so the still keeps the last picture taken.
        if (HomeMapHost.Visibility != Visibility.Visible || _flownMap == null) return;
        var shot = await _flownMap.SnapshotAsync();
        if (shot != null)
        {
            _flownLast = shot;
            if (_flownShot != null) _flownShot.Source = shot;
        }
    }

    void ShowFlownMap(bool home)
    {
        // Passing true does nothing here. The map appears only through PlaceFlownMap, once the
        // slot has been measured.
        if (home) return;
        HomeMapHost.Visibility = Visibility.Collapsed;
        // The snapshot timer runs only while the map is on screen.
        _flownTimer.Stop();
    }

    /// <summary>Opens the OFP planner on the flight's own booking page, so the
    /// SimBrief callback and the pilot's uploaded plan both land on this booking.</summary>
    public void OpenPlanner(BookingInfo booking)
    {
        OpenPlannerWith(
            () => _api.PlannerLinkAsync(booking.Id),
            () => _api.CollectPlanAsync(booking.Id),
            booking.SimbriefUrl);
    }

    /// <summary>The same planner for a free flight, whose booking has no plan fields
    /// of its own: it is filed where the free flight is, and collected from there.</summary>
    public void OpenFreePlanner(int freeId, string fallbackUrl)
    {
        OpenPlannerWith(
            () => _api.FreePlannerLinkAsync(freeId),
            () => _api.CollectFreePlanAsync(freeId),
            fallbackUrl);
    }

    async void OpenPlannerWith(Func<Task<PlannerLink>> makeLink,
        Func<Task<CollectedPlan>> collect, string fallbackUrl)
    {
        // Set before the single-window check, so focusing an already-open planner still leads to a
        // refresh once it closes.
        _awaitingPlan = true;
        // One planner at a time: a second window would only get in the way of
        // the one already signed in.
        if (_planner != null) { _planner.Activate(); return; }

        string? planPage = null;
        // The planner needs the WebView2 runtime; without it the plan opens in
        // the browser instead.
        if (PlannerWindow.RuntimeAvailable())
            try
            {
                var link = await makeLink();
                // The link's path is resolved against the tracker's server.
                planPage = new Uri(AppData.Server, link.Path).AbsoluteUri;
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
            {
                // Any failure to make the link falls back to the browser page below.
                planPage = null;
            }

        if (planPage == null)
        {
            OpenInBrowser(fallbackUrl);
            return;
        }

        void Fallback() => OpenInBrowser(fallbackUrl);
        // The planner is limited to the host of its own page. Other links go to the browser.
        _planner = new PlannerWindow(this, planPage, new Uri(planPage).Host, OpenInBrowser, Fallback);
        _planner.Closed += async (_, _) =>
        {
            // Read before the window is let go: a plan saved in it is collected onto the booking
            // or free flight before the refresh.
            var saved = _planner?.PlanSaved == true;
            _planner = null;
            var said = saved ? await CollectPlanAsync(collect) : null;
            // The plan may have been uploaded while the window was open.
            await RefreshAfterPlanAsync();
            // Said after the refresh, whose page rebuild clears the status line.
            if (said is { Length: > 0 }) Say(said);
        };
        _planner.Show();
    }

    /// <summary>Has the site fetch the plan just saved in the planner; what to tell the pilot.</summary>
    static async Task<string?> CollectPlanAsync(Func<Task<CollectedPlan>> collect)
    {
        try { return (await collect()).Message; }
        catch (ApiException ex) { return ex.Message; }
        // The refresh that follows deals with a sign-out or a lost connection itself.
        catch (Exception ex) when (ex is SignedOutException or HttpRequestException or TaskCanceledException) { return null; }
    }

    void Window_Activated(object? sender, EventArgs e) => _ = RefreshAfterPlanAsync();

    async Task RefreshAfterPlanAsync()
    {
        // Refreshes only after the planner was used, while signed in, and once its window is
        // closed. Activation with the planner still open does nothing.
        if (!_awaitingPlan || _api.Token == null || _planner != null) return;
        await RefreshAsync();
        // Keeps waiting while the booking still has no plan, so the next activation checks again.
        // A plan arriving ends the waiting.
        _awaitingPlan = _me?.Booking is { Plan: null };
        // Only the pages that show plan state are rebuilt.
        if (_page is "home" or "dispatch" or "free") Show(_page);
    }

    /// <summary>The navigation sits in its own column on the left, so it never
    /// claims space that belongs to the page, grouped under headings.</summary>
    void BuildRail()
    {
        void Heading(string text) => RailTop.Children.Add(new TextBlock
        {
            Text = text,
            Style = (Style)FindResource("MutedText"),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(18, 14, 12, 4),
        });

        RadioButton Link(Panel into, string page, string label, string icon)
        {
            var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            content.Children.Add(new TextBlock
            {
                Text = icon,
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 15,
                Width = 26,
                VerticalAlignment = VerticalAlignment.Center,
            });
            content.Children.Add(text);
            var radio = new RadioButton
            {
                Tag = page,
                GroupName = "nav",
                Content = content,
                Style = (Style)FindResource("RailLink"),
            };
            System.Windows.Automation.AutomationProperties.SetName(radio, label);
            radio.Checked += Nav_Checked;
            into.Children.Add(radio);
            _rail.Add(radio);
            if (page == "alerts") _alertsLabel = text;
            return radio;
        }

        Link(RailTop, "home", "Home", "\uE80F");

        Heading("FLY");
        Link(RailTop, "dispatch", "Dispatch", "\uE787");
        Link(RailTop, "flight", "Flight", "\uE709");
        Link(RailTop, "schedule", "Schedule", "\uE823");
        Link(RailTop, "free", "Free flight", "\uE709");

        Heading("MY CAREER");
        Link(RailTop, "logbook", "Logbook", "\uE8A5");
        Link(RailTop, "ratings", "Ratings", "\uE734");
        Link(RailTop, "checklists", "Checklists", "\uE9D5");
        Link(RailTop, "copilots", "Co-pilots", "\uE716");

        Heading("AIRLINE");
        Link(RailTop, "map", "Live map", "\uE774");
        Link(RailTop, "fleet", "Fleet", "\uE8FD");
        Link(RailTop, "liveries", "Liveries", "\uE790");
        Link(RailTop, "routes", "Routes", "\uE707");
        Link(RailTop, "pilots", "Pilots", "\uE716");
        Link(RailTop, "airline", "About", "\uE946");

        Link(RailBottom, "alerts", "Alerts", "\uEA8F");
        Link(RailBottom, "guide", "Getting started", "\uE897");
        _overlayLink = Link(RailBottom, "overlay", "Overlay", "\uE714");
        // Hidden until the site agrees this pilot has it.
        _overlayLink.Visibility = Visibility.Collapsed;
        Link(RailBottom, "settings", "Settings", "\uE713");
    }

    void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // Skips the Checked events that SyncNav raises itself.
        if (_navigating) return;
        if (sender is FrameworkElement el && el.Tag is string page)
            Show(page);
    }

    async Task CheckOverlayLinkAsync()
    {
        // Asked once per sign-in. A failure leaves it unchecked, so the next refresh tries again
        // with the link hidden.
        if (_overlayChecked || _overlayLink == null) return;
        try
        {
            var permission = await _api.OverlayAsync();
            _overlayChecked = true;
            _overlayLink.Visibility = permission.Allowed ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is ApiException or SignedOutException or HttpRequestException or TaskCanceledException)
        {
            // The link stays hidden whenever the site cannot confirm permission.
            _overlayLink.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Called from the staff tabs and the support thread to open a pilot's
    /// page without going via the navigation list.</summary>
    public void ShowPilot(int pilotId) => _ = ShowAsync("logbook", pilotId);

    /// <summary>Opens Co-pilots straight on one pilot.</summary>
    public void ShowCoPilot(int pilotId) => _ = ShowAsync("copilots", pilotId);

    /// <summary>Called from other screens (the checklist toggle, a finished flight)
    /// to change the page without going via the navigation list.</summary>
    public void Show(string page) => _ = ShowAsync(page);

    async Task ShowAsync(string page, int? pilotId = null)
    {
        // Built on first use, once a sign-in has finished.
        _pages ??= new Pages(this);
        // Each call takes a new ticket. If another page is asked for while this one is still
        // loading, the ticket no longer matches and the older result is dropped instead of
        // covering the newer page.
        var ticket = ++_showing;
        _page = page;
        SyncNav(page);
        Say(null);

        // The flown map is on the home page, so any other page turns it away;
        // it comes back below when the pilot is on home.
        ShowFlownMap(false);
        // Only the live map uses MapHost, so every page starts with the scrolling page back.
        MapHost.Visibility = Visibility.Collapsed;
        PageScroll.Visibility = Visibility.Visible;

        // The flight screen is the panel this window keeps filled in itself.
        if (page == "flight")
        {
            PageHost.Visibility = Visibility.Collapsed;
            MainPanel.Visibility = Visibility.Visible;
            UpdateView();
            return;
        }
        MainPanel.Visibility = Visibility.Collapsed;
        PageHost.Visibility = Visibility.Visible;

        UIElement content;
        if (page == "map")
        {
            // A map that failed once, or a missing runtime, gets the list of who's flying instead
            // of another attempt.
            if (_liveMapFailed || !PlannerWindow.RuntimeAvailable())
                content = await _pages.LiveAsync();
            else
            {
                // A WebView2 inside the page's ScrollViewer gets no height, so the map fills
                // MapHost beside it instead.
                if (_liveMap == null) MapHost.Children.Add(_liveMap = new LiveMapView(AppData.Server, StaffToken, OpenInBrowser, LiveMapFailed));
                MapHost.Visibility = Visibility.Visible;
                PageScroll.Visibility = Visibility.Collapsed;
                return;
            }
        }
        else
        {
            content = page switch
            {
                // An account that hasn't joined the airline yet has no pilot, and joins first, here
                // and for its own logbook and ratings.
                "home" => _me?.Pilot == null ? await _pages.JoinAsync() : await _pages.HomeAsync(),
                "dispatch" => await _pages.DispatchAsync(),
                "schedule" => await _pages.ScheduleAsync(),
                "free" => await _pages.FreeFlightAsync(),
                // Another pilot's page, from the pilot list, or the pilot's own logbook.
                "logbook" => pilotId is { } id ? await _pages.PilotAsync(id)
                    : _me?.Pilot == null ? await _pages.JoinAsync() : await _pages.LogbookAsync(_me.Pilot.Id),
                "ratings" => _me?.Pilot == null ? await _pages.JoinAsync() : await _pages.RatingsAsync(_me.Pilot.Id),
                "checklists" => await _pages.ChecklistsAsync(),
                "copilots" => pilotId is { } coPilot ? await _pages.CoPilotProfileAsync(coPilot) : await _pages.CoPilotsAsync(),
                "alerts" => await _pages.NotificationsAsync(),
                "fleet" => await _pages.FleetAsync(),
                "liveries" => await _pages.LiveriesAsync(),
                "routes" => await _pages.RoutesAsync(),
                "pilots" => await _pages.PilotsAsync(),
                "airline" => await _pages.AirlineAsync(),
                "guide" => _pages.Guide(),
                "overlay" => await _pages.OverlayAsync(),
                _ => await _pages.SettingsAsync(),
            };
        }
        // A newer ShowAsync started while this page was awaited, so this content is stale.
        if (ticket != _showing) return;

        PageHost.Content = content;
        PageScroll.ScrollToTop();
        if (page == "home")
        {
            ShowFlownMap(true);
            Dispatcher.BeginInvoke(PlaceFlownMap, DispatcherPriority.Loaded);
        }

        // Where a caller sent it, once the page has settled to its final size.
        if (_scrollTo is { } card)
        {
            _scrollTo = null;
            // Deferred until layout is done, so the card's position is final.
            Dispatcher.BeginInvoke(() => ScrollToCard(content, card), DispatcherPriority.Loaded);
        }
    }

    void SyncNav(string page)
    {
        // Setting IsChecked raises Checked, and Nav_Checked would call Show again. The flag makes
        // that echo do nothing.
        _navigating = true;
        foreach (var r in _rail)
            r.IsChecked = (string)r.Tag == page;
        _navigating = false;
    }

    // --- The desk and the cabin --------------------------------------------

    /// <summary>The cabin's service, created on first use.</summary>
    CabinService? _cabinService;
    CabinService Cabin => _cabinService ??= new CabinService(_speaker);

    (CabinDirector? Director, FlightPhase Phase, bool EngineRunning, long At, string? EventSeat) CabinContext() => (
        _session == null ? null : _cabinService?.Director,
        _session?.Phase ?? FlightPhase.Preflight,
        _last?.EngineRunning == true,
        (_last?.At ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds(),
        _cabinService?.EventSeat);

    AtcWindow? _atcWindow;

    public PushToTalk Radio => _radio;

    void AtcWindow_Click(object sender, RoutedEventArgs e)
    {
        if (_atcWindow != null) { _atcWindow.Activate(); return; }
        _atcWindow = new AtcWindow(this, _atc, _crewAtc,
            () => _last?.At ?? DateTimeOffset.UtcNow,
            () => _speaker.Settings.RadioButton.Length > 0 ? PushToTalk.Describe(_speaker.Settings.RadioButton) : "");
        _atcWindow.Closed += (_, _) => _atcWindow = null;
        _atcWindow.Show();
    }

    /// <summary>Close hides the app in the tray instead, so tracking carries on. Only
    /// Exit from the tray really quits.</summary>
    void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Outside a real exit, closing hides the window and keeps it running. Nothing is disposed,
        // because the sim, audio and overlay must keep working.
        if (!_exiting)
        {
            e.Cancel = true;
            Hide();
            _alerts.TellAboutTray();
            return;
        }
        // Reached only on a real exit, after ExitApp or a session ending.
        _sim.Dispose();
        _liveMap?.Dispose();
        _overlay.Dispose();
        _alerts.Dispose();
        _ptt.Dispose();
        _radio.Dispose();
        _pa.Dispose();
        // The failures set in the aircraft go with the tracker, as the Settings page promises.
        _failures.Clear();
        _speaker.Dispose();
    }
}
