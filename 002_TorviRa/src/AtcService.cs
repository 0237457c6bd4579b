using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Threading;
using TorviRa.Core;
using TorviRa.Core.Atc;
using TorviRa.Core.Voice;

namespace TorviRa;

/// <summary>
/// ATC inside the Tracker. Simulated controllers listen on the sim's COM1 and COM2 frequencies, answer spoken calls and the
/// pilot buttons, read the ATIS, find airports to divert to, and share the radio exchanges with other flyers through the
/// tracker site. A first officer can take control and make the radio calls.
/// </summary>
public sealed class AtcService
{
    public AtcController? Controller { get; private set; }
    public List<(string Who, string Text)> Log { get; } = new();

    /// <summary>Whether the microphone is recording.</summary>
    public bool Listening => _mic.Recording;

    public event Action? Changed;

    /// <summary>
    /// On: pilot and controller calls go to the shared board on the tracker site and its exchanges come back.
    /// </summary>
    public bool Shared { get; set; } = true;

    /// <summary>False when sim data is off: no sim traffic, no airport requests to the sim and no crew commands.</summary>
    public bool UseSimData { get; set; } = true;

    /// <summary>The last sim sample fed (null until the first).</summary>
    public SimSample? Last => _last;
    private readonly Speaker _speaker;
    private readonly CaptainPa _speech;
    private readonly TrackerApi _api;
    private readonly Action<string, string> _note;
    private readonly string _file;
    private readonly Microphone _mic;
    private int _flightId;
    private bool _starting;
    private DateTimeOffset _retryAt;

    public AtcService(Speaker speaker, CaptainPa speech, TrackerApi api, Action<string, string> note)
    {
        _speaker = speaker;
        _speech = speech;
        _api = api;
        _note = note;
        _file = Path.Combine(AppData.Folder, "atc.json");
        _mic = new Microphone(speaker);
    }

    private void Send(string? channel, string speaker, Station station, string name, string text)
    {
        // With no controller there are no airport names, and the word check below runs against an
        // empty list.
        string[] airports = Controller is { } c ? [c.Setup.From.Name, c.Setup.To.Name] : [];

        // A call that names sim traffic stays on this machine.
        if (Controller is { } ctrl && ctrl.SimTraffic.Any(a => a.Spoken is { Length: > 0 } s && text.Contains(s, StringComparison.Ordinal)))
        {
            // The call is dropped outright and is not queued, so other flyers never hear about
            // aircraft that only this sim shows.
            return;
        }

        // Only calls whose words the radio box allows go to the shared board, and no more than twenty wait at a time.
        if (Shared && channel is not null && _outbox.Count < 20 &&
            RadioWords.Allowed(text, airports) && RadioWords.Allowed(name, airports))
        {
            // Station is sent as its number, so the order of the Station values matters to the
            // board.
            _outbox.Add(new(channel, speaker, (int)station, name, text));
        }
    }
    private readonly List<RadioOut> _outbox = [];
    private long _after = -1;
    private int _interval = 3;
    private DateTimeOffset _nextRadio;
    private bool _exchanging;
    private SimSample? _last;
    private DateTimeOffset _trafficAt;
    private DateTimeOffset _atisAt = DateTimeOffset.MinValue;
    private DateTimeOffset _simDataAt;
    private readonly CrewCommands _crew = new();
    private DateTimeOffset _simTrafficAt;
    private List<NearAirport> _offered = [];

    private async Task ExchangeAsync()
    {
        if (Controller is not { } ctrl || _flightId <= 0)
        {
            return;
        }

        _exchanging = true;
        // A snapshot of the queue: calls added while awaiting the reply are not in this request.
        var sending = _outbox.ToList();
        try
        {
            // Where the aircraft is, for the shared board; none before the first fix.
            RadioPosition? position = _last is { } l && (l.Lat != 0 || l.Lon != 0)
                ? new(Math.Round(l.Lat, 5), Math.Round(l.Lon, 5), (int)l.AltFt, (int)l.GroundSpeedKt, (int)l.Heading, l.OnGround,
                    ctrl.State.Step >= AtcStep.Airborne ? ctrl.State.ArrivalRunway : ctrl.State.Runway)
                : null;
            // The squawk is only shared once the flight is past clearance.
            CrewState crew = new(ctrl.StationName(ctrl.State.Station), ctrl.State.Pending?.Spoken ?? "", ctrl.State.Pending?.NeedsReadback ?? false,
                ctrl.State.Step > AtcStep.NeedClearance ? ctrl.State.Squawk : "", ctrl.State.Frequency ?? "", ctrl.Callsign, ctrl.Faa,
                ctrl.ReadbackHeard());

            // A null channel asks the board to send nothing to be heard while ATC voices are off;
            // queued calls are still sent.
            RadioReply reply = await _api.RadioAsync(_flightId, _speaker.Settings.AtcOn ? ctrl.Channel : null, _after, sending, position, crew);
            // Only the calls that were copied into this request are taken off the front; calls
            // added while the request was in flight stay queued for the next round-trip. On
            // failure nothing is removed, so the same calls go again next time.
            _outbox.RemoveRange(0, Math.Min(sending.Count, _outbox.Count));
            // The board's cursor: the next request asks only for exchanges after this one. It
            // starts at -1 before the first reply.
            _after = reply.Last;
            // The board sets the polling pace, but it is kept between 1 and 60 seconds so a bad
            // reply can neither hammer the site nor stall it.
            _interval = Math.Clamp(reply.Interval, 1, 60);
            // A missing traffic list in the reply clears the board traffic instead of leaving
            // stale aircraft behind.
            ctrl.Traffic = reply.Traffic ?? [];
            _trafficAt = DateTimeOffset.UtcNow;

            // What the board heard since the last round-trip.
            foreach (RadioIn item in reply.Heard)
            {
                Hear(item);
            }

            // Crew calls the board sent this flight's way.
            foreach (Heard h in reply.CrewCalls ?? [])
            {
                CoPilot(h);
            }
            _nextRadio = DateTimeOffset.UtcNow.AddSeconds(_interval);
        }
        catch
        {
            // Any failure backs off to 15 seconds, whatever interval the board asked for last.
            _nextRadio = DateTimeOffset.UtcNow.AddSeconds(15);
        }
        finally
        {
            // Cleared even on failure, otherwise Feed would never start another exchange.
            _exchanging = false;
        }
    }

    /// <summary>Read an exchange from the board out and keep it on the log.</summary>
    private void Hear(RadioIn item)
    {
        // With ATC off, board exchanges are neither logged nor spoken. The board cursor has
        // already moved past them, so they are not replayed later.
        if (Controller is null || !_speaker.Settings.AtcOn)
        {
            return;
        }

        AddLog(item.StationName, item.Text);
        Changed?.Invoke();
        // Logged even without a voice pack; only the speech is skipped.
        if (!_speaker.Pack.Ready)
        {
            return;
        }

        string voice = item.Speaker == "atc" ? Voice((Station)item.Station) : PilotVoice(item.Voice, item.Speaker == "crew");
        // The continuation only observes the task, so a failed speech never surfaces as an
        // unobserved exception.
        _speaker.SayAsync(item.Text, voice, VoiceEffect.Radio, VoiceRole.Atc).ContinueWith(_ => { });
    }

    /// <summary>
    /// A pilot voice picked from the flight id, so the same flight always sounds the same; its crew uses the next voice.
    /// </summary>
    public static string PilotVoice(int flightId, bool crew)
    {
        string[] names =
        [
            "bm_george", "bf_emma", "am_michael+am_puck", "af_bella",
            "am_fenrir", "af_heart", "bm_fable", "bf_isabella",
        ];
        // Math.Abs keeps negative ids in range. For example, flight 13 gets names[5], "af_heart",
        // and its crew gets names[6], "bm_fable". The crew of flight 7 wraps round to names[0].
        return names[(Math.Abs(flightId) + (crew ? 1 : 0)) % names.Length];
    }

    /// <summary>
    /// A crew call the board sent this flight's way: the co-pilot's call goes out and is spoken, and the controller's replies follow.
    /// </summary>
    private void CoPilot(Heard heard)
    {
        if (Controller is not { } ctrl)
        {
            return;
        }

        // The station and channel are taken before Pilot runs, because the call can hand the
        // flight to another station. The outgoing call must be tagged with the station it was made
        // on.
        Station station = ctrl.State.Station;
        string channel = ctrl.Channel;
        // The text is blanked so the controller acts on the parsed intent only. The co-pilot's
        // wording comes back through LastPilotCall.
        List<AtcCall> calls = ctrl.Pilot(heard with { Text = "" }, _last?.At.ToUnixTimeSeconds() ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        if (ctrl.LastPilotCall is { } copilot)
        {
            AddLog("Co-pilot", copilot);
            Send(channel, "crew", station, ctrl.Callsign, copilot);
            if (_speaker.Settings.AtcOn && _speaker.Pack.Ready)
            {
                _speaker.SayAsync(copilot, PilotVoice(_flightId, true), VoiceEffect.Radio, VoiceRole.Atc).ContinueWith(_ => { });
            }
        }

        Speak(calls);
        Save();
        Changed?.Invoke();
    }

    /// <summary>Play the current airport's ATIS on the spot.</summary>
    public void PlayAtis(DateTimeOffset now)
    {
        if (Controller is not { } ctrl)
        {
            return;
        }

        _atisAt = now;
        string text = ctrl.AtisText(now);
        AddLog("ATIS", text);
        Changed?.Invoke();
        SayAtis(text);
    }

    private async Task SayAtis(string text)
    {
        try
        {
            await _speaker.SayAsync(text, Controller?.Faa == true ? "af_kore" : "bf_alice", VoiceEffect.Radio, VoiceRole.Atc);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The controllers' voices: each station has its own, so a radio change sounds like one, and the first stations at FAA
    /// airports get American voices.
    /// </summary>
    public static string StationVoice(Station station, bool faa) =>
        (faa && station is <= Station.Centre
            ? new[] { "am_michael", "af_sarah", "am_michael*2+am_eric", "af_nicole", "am_fenrir", "af_bella", "am_puck", "af_heart" }
            : new[] { "bm_george*2+bm_daniel", "bf_emma*2+bf_alice", "bm_george*2+bm_lewis", "bf_isabella*2+bf_lily", "bm_fable", "bf_isabella", "bm_fable*2+bm_lewis", "bf_emma+bf_isabella" })
        [(int)station % 8];

    public async Task BeginAsync(int flightId, BookingInfo booking)
    {
        // Returns early when the flight is already running, while a start is in progress, or for
        // one minute after a failed start.
        if ((Controller is not null && _flightId == flightId) || _starting || DateTimeOffset.UtcNow < _retryAt)
        {
            return;
        }

        _starting = true;
        try
        {
            _flightId = flightId;
            // A saved state for the same flight resumes where it left off, skipping the airport
            // and weather lookups.
            if (Load() is { } saved && saved.FlightId == flightId)
            {
                Controller = new(saved.Setup, saved.State);
                return;
            }

            AirportInfo from = await _api.AirportAsync(booking.From);
            AirportInfo to = await _api.AirportAsync(booking.To);
            // Missing weather is not fatal; the setup goes ahead without a METAR. The airport
            // lookups above are required, though, and a failure there sets the one-minute retry.
            WeatherReport? fromWx = await Try(() => _api.WeatherAsync(booking.From));
            WeatherReport? toWx = await Try(() => _api.WeatherAsync(booking.To));

            _note("atc_read", "");
            // With no positive cruise level in the plan, 35000 ft is used.
            AtcSetup setup = new(booking.Flight, from, to, fromWx?.Metar, toWx?.Metar, booking.Plan?.Route ?? "", booking.Plan?.CruiseFt is > 0 ? booking.Plan.CruiseFt : 35000, Steps: booking.Plan?.Steps, RadioName: booking.IsFree ? booking.RadioName : "");
            Controller = new(setup);
            Save();
            Changed?.Invoke();
        }
        catch
        {
            _retryAt = DateTimeOffset.UtcNow.AddMinutes(1);
        }
        finally
        {
            _starting = false;
        }
    }

    /// <summary>A weather report, or null when it couldn't be fetched.</summary>
    private static async Task<T?> Try<T>(Func<Task<T?>> get) where T : class
    {
        try
        {
            return await get();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Loads the sim's own data for the two airports, at most every ten seconds until both are in, and asks the sim for
    /// the ones still missing.
    /// </summary>
    private void LoadSimAirports(DateTimeOffset now)
    {
        AtcController c = Controller!;
        if ((c.SimFrom is not null && c.SimTo is not null) || now < _simDataAt)
        {
            return;
        }
        // The timer is set before the attempt, so a failure waits ten seconds too.
        _simDataAt = now.AddSeconds(10);

        try
        {
            List<string> folders = SimAirportFiles.WorkFolders(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).ToList();

            // An airport loaded once is kept on the controller and is not read again.
            SimAirport? from = c.SimFrom ??= SimAirportFiles.Load(folders, c.Setup.From.Ident);
            SimAirport? to = c.SimTo ??= SimAirportFiles.Load(folders, c.Setup.To.Ident);

            if ((from is null || to is null) && UseSimData)
            {
                // Asks the sim for files only for the airports that are still missing, and only
                // while sim data is on; the next feed picks them up.
                SimAirportFiles.Request(folders, [c.Setup.From.Ident, c.Setup.To.Ident]);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The next feed tries again.
        }
    }

    /// <summary>On a check ride there is no first officer.</summary>
    public bool CheckRide { get; set; }

    /// <summary>In a shared cockpit there is no first officer either.</summary>
    public bool SharedCockpit { get; set; }

    /// <summary>The loaded aircraft's title, which picks how crew commands reach it.</summary>
    public string AircraftTitle { get; set; } = "";

    public bool NoFirstOfficer => CheckRide || SharedCockpit;

    /// <summary>What the first officer says, and whether it is an alert.</summary>
    public event Action<string, bool>? FirstOfficerSaid;

    /// <summary>A cabin announcement the first officer starts.</summary>
    public event Action<TorviRa.Core.Cabin.Announcement>? FirstOfficerPa;

    /// <summary>The first officer took control (true) or handed it back (false).</summary>
    public event Action<bool>? ControlChanged;

    /// <summary>The first officer's help level: off on a check ride or in a shared cockpit, otherwise the setting.</summary>
    public FoHelp Help => NoFirstOfficer ? FoHelp.Off : (FoHelp)Math.Clamp(_speaker.Settings.FirstOfficer, 0, 2);

    public bool FoHasControl => Controller?.State.Fo.Control == true;

    /// <summary>Whether the first officer makes your radio calls: at the highest help level, or while he has control.</summary>
    private bool FoTalks => Help == FoHelp.Radios || FoHasControl;

    /// <summary>Which way crew commands reach the loaded aircraft.</summary>
    private string Kind => CrewCommands.KindOf(AircraftTitle);

    /// <summary>Whether the sim reports the autopilot off, on aircraft whose state is read.</summary>
    private bool AutopilotOff => _last?.Autopilot is false && Kind == "sim";

    /// <summary>The flight phase of the last feed.</summary>
    public FlightPhase Phase { get; private set; }

    /// <summary>Sets and saves the first officer's help level.</summary>
    public void SetHelp(FoHelp help)
    {
        _speaker.Settings.FirstOfficer = (int)help;
        try
        {
            _speaker.SaveSettings();
        }
        catch (IOException)
        {
        }

        Changed?.Invoke();
    }

    public string? CannotTakeControl(FlightPhase phase) =>
        FirstOfficer.CannotTakeControl(_speaker.Settings.AtcOn ? Controller : null, _last, phase, CheckRide, AutopilotOff, SharedCockpit);

    public void TakeControl(FlightPhase phase)
    {
        if (Controller is not { } ctrl || CannotTakeControl(phase) is not null)
        {
            return;
        }

        // TakeOver returns a single action, so it is wrapped in a list for Do.
        Do([FirstOfficer.TakeOver(ctrl)], _last?.At ?? DateTimeOffset.UtcNow);
        Save();
        ControlChanged?.Invoke(true);
        Changed?.Invoke();
    }

    /// <summary>Takes control back from the first officer.</summary>
    public void HandBack()
    {
        if (Controller is not { } ctrl || !ctrl.State.Fo.Control)
        {
            return;
        }

        // Help is read before the hand-back, while the first officer still has control.
        FoHelp help = Help;
        Do(FirstOfficer.HandBack(ctrl, help), _last?.At ?? DateTimeOffset.UtcNow);
        Save();
        ControlChanged?.Invoke(false);
        Changed?.Invoke();
    }

    /// <summary>
    /// Runs the first officer's actions: commands go to the aircraft, radio calls to ATC, spoken lines to the log and the
    /// cockpit, and announcements to the cabin.
    /// </summary>
    private void Do(List<FoAction> actions, DateTimeOffset now)
    {
        foreach (FoAction a in actions)
        {
            if (a.Command is { } key)
            {
                if (UseSimData)
                {
                    // Commands are queued even when no sample has come in yet; Keep in Feed
                    // delivers them. With sim data off they are dropped.
                    _crew.Add(key, Kind, now);
                }
            }

            if (a.Call is { } call && a.Said is { } said)
            {
                FoCall(call, said, now);
            }

            if (a.Tell is { } line)
            {
                AddLog("First officer", line);
                if (_speaker.Pack.Ready)
                {
                    _speaker.SayAsync(line, "bm_fable*3+bm_daniel", VoiceEffect.None, VoiceRole.Captain).ContinueWith(_ => { });
                }

                FirstOfficerSaid?.Invoke(line, a.Alert);
            }

            if (a.Pa is { } pa)
            {
                FirstOfficerPa?.Invoke(pa);
            }
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// The first officer makes a radio call for you; it is logged even when there is no radio contact.
    /// </summary>
    private void FoCall(Heard heard, string said, DateTimeOffset now)
    {
        AtcController ctrl = Controller!;
        AddLog("First officer", said);
        // The call stays in the log, but a lost contact stops it from reaching the controller or
        // the board.
        if (ctrl.Muted(now.ToUnixTimeSeconds()))
        {
            return;
        }

        Station station = ctrl.State.Station;
        string channel = ctrl.Channel;
        List<AtcCall> calls = ctrl.Pilot(heard, now.ToUnixTimeSeconds());
        Send(channel, "crew", station, ctrl.Callsign, ctrl.LastPilotCall ?? said);
        if (_speaker.Settings.AtcOn && _speaker.Pack.Ready)
        {
            _speaker.SayAsync(said, "bm_fable*3+bm_daniel", VoiceEffect.Radio, VoiceRole.Atc).ContinueWith(_ => { });
        }

        Speak(calls);
        Save();
    }

    /// <summary>
    /// One sim reading: drives the controllers, the ATIS, the shared board, the first officer and background traffic.
    /// </summary>
    public void Feed(SimSample sample, FlightPhase phase, bool rough = false)
    {
        if (Controller is null)
        {
            return;
        }

        LoadSimAirports(sample.At);

        // Free flights get ids of their own, apart from real flights.
        Controller.FlightId = _api.Free ? 1_000_000_000 + _flightId : _flightId;
        _last = sample;
        Phase = phase;
        // The traffic file is read every 5 sim seconds at most, timed by sample time rather than
        // wall clock.
        if (UseSimData && sample.At - _simTrafficAt >= TimeSpan.FromSeconds(5))
        {
            _simTrafficAt = sample.At;
            Controller.SimTraffic = ReadSimTraffic();
        }

        // ATIS plays when COM1 or COM2 is tuned to it, at most once every three minutes.
        if (Controller.AtisFrequency(Controller.AtisForArrival) is { } frequency && double.TryParse(frequency, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double mhz)
            && (Near(sample.Com1Khz, mhz) || Near(sample.Com2Khz, mhz)) && sample.At - _atisAt > TimeSpan.FromMinutes(3))
        {
            PlayAtis(sample.At);
        }

        // One exchange at a time: a slow reply must not stack requests behind it.
        if (Shared && !_exchanging && DateTimeOffset.UtcNow >= _nextRadio)
        {
            // Fire and forget: ExchangeAsync catches its own errors, and _exchanging stops
            // overlapping runs.
            _ = ExchangeAsync();
        }

        // Board traffic older than twenty seconds is dropped.
        if (Controller.Traffic.Count > 0 && DateTimeOffset.UtcNow - _trafficAt > TimeSpan.FromSeconds(20))
        {
            Controller.Traffic = [];
        }

        // Taken before Tick, so a change can be saved and shown even when no call is spoken.
        string? previousRestriction = Controller.NextRestriction;
        bool tunedBefore = Controller.Tuned();
        List<AtcCall> calls = Controller.Tick(sample, phase, sample.At.ToUnixTimeSeconds());
        if (calls.Count > 0)
        {
            Speak(calls);
            Save();
        }
        else if (Controller.NextRestriction != previousRestriction || Controller.Tuned() != tunedBefore)
        {
            Save();
            Changed?.Invoke();
        }

        // With no first officer allowed, he can't keep control.
        if (NoFirstOfficer && Controller.State.Fo.Control)
        {
            // HandBack also raises ControlChanged, so the check below sees no further change for
            // this hand-back.
            HandBack();
        }

        if (_speaker.Settings.AtcOn)
        {
            bool foHad = Controller.State.Fo.Control;
            // The first officer holds his own calls while ATC speaks or the pilot transmits.
            List<FoAction> fo = FirstOfficer.Tick(Controller, sample, phase, Help, sample.At.ToUnixTimeSeconds(), _speaker.AtcTalking || _mic.Recording, rough, _speaker.Settings.OwnStepClimbs, AutopilotOff);
            if (fo.Count > 0)
            {
                Do(fo, sample.At);
                Save();
            }

            if (foHad != Controller.State.Fo.Control)
            {
                ControlChanged?.Invoke(Controller.State.Fo.Control);
            }
        }

        if (UseSimData)
        {
            _crew.Keep(Kind, sample.At);
        }

        if (_speaker.Settings.AtcOn && !_mic.Recording && !_speaker.AtcTalking)
        {
            // Background traffic breaks in while the frequency is quiet.
            AiExchange? ai = Controller.Background(sample, sample.At.ToUnixTimeSeconds());
            if (ai is not null)
            {
                AddLog(Controller.StationName(ai.Station), ai.Atc);
                // The speaker label is whatever follows the last ", " in the pilot line, with the
                // full stop removed. With no comma, LastIndexOf gives -1 and the whole line is
                // used.
                int comma = ai.Pilot.LastIndexOf(", ", StringComparison.Ordinal);
                AddLog(ai.Pilot[(comma < 0 ? 0 : comma + 2)..].TrimEnd('.'), ai.Pilot);
                if (_speaker.Pack.Ready)
                {
                    SayAi(ai);
                }

                Changed?.Invoke();
            }
        }
    }

    private static bool Near(double? khz, double mhz) => khz is { } k && Math.Abs(k - mhz * 1000) < 4;

    /// <summary>Sim traffic from the work folders, if the file was written within the last 15 seconds.</summary>
    private static List<TrafficInfo> ReadSimTraffic()
    {
        foreach (string folder in SimAirportFiles.WorkFolders(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)))
        {
            try
            {
                FileInfo info = new(Path.Combine(folder, "traffic.txt"));
                // Files older than 15 seconds count as stale. The first fresh, parsed file wins,
                // and unreadable folders are skipped.
                if (info.Exists && DateTime.UtcNow - info.LastWriteTimeUtc < TimeSpan.FromSeconds(15) && SimTrafficFile.Parse(File.ReadAllText(info.FullName)) is { } t)
                {
                    return t;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        return [];
    }

    private async Task SayAi(AiExchange ai)
    {
        try
        {
            await _speaker.SayAsync(ai.Atc, Voice(ai.Station), VoiceEffect.Radio, VoiceRole.Atc);
            // The pilot reply is only spoken after the controller line finishes, so the two never
            // overlap.
            await _speaker.SayAsync(ai.Pilot, PilotVoice(ai.TrafficId, false), VoiceEffect.Radio, VoiceRole.Atc);
        }
        catch
        {
            // No voice right now; the log still has both lines.
        }
    }

    /// <summary>Push to talk: the microphone goes on.</summary>
    public void RadioDown()
    {
        if (Controller is null || Blocked())
        {
            return;
        }

        try
        {
            _mic.Start();
        }
        catch (Exception ex)
        {
            AddLog("Tracker", "The microphone didn't start (" + ex.Message + "). Choose your microphone in Settings.");
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Pilot lets go and ATC answers what was said. "I have control" while the first officer has it takes control back.
    /// </summary>
    public async Task RadioUpAsync(DateTimeOffset now)
    {
        if (!_mic.Recording)
        {
            return;
        }

        float[] samples = _mic.Stop();
        Changed?.Invoke();
        // Recordings under 5333 samples are thrown away unheard, as too short to hold a call.
        if (Controller is null || samples.Length < 5333)
        {
            return;
        }

        // A silent recording isn't sent to speech recognition.
        bool silent = samples.Max(Math.Abs) < 0.01f;
        string said;
        try
        {
            said = silent ? "" : await _speech.TranscribeAsync(samples, Prompt());
        }
        catch (Exception ex)
        {
            AddLog("Tracker", "Speech recognition failed (" + ex.Message + "). The buttons still work.");
            Changed?.Invoke();
            return;
        }

        if (said.Length == 0)
        {
            string device = _speaker.Settings.Microphone.Length > 0 ? _speaker.Settings.Microphone : "Windows' default microphone";
            AddLog("Tracker", silent ? $"Nothing came through from {device}. Choose your microphone in Settings." : "No words were heard. Try again, a little closer to the microphone.");
            Changed?.Invoke();
            return;
        }

        if (FoHasControl && Regex.IsMatch(said, @"\b(i have control|i have the controls|my controls)\b", RegexOptions.IgnoreCase))
        {
            AddLog("You", "I have control.");
            HandBack();
            return;
        }

        Pilot(Understand.Parse(said, Controller.Digits), said, now);
    }

    /// <summary>While someone is talking on the frequency, a call is blocked.</summary>
    private bool Blocked()
    {
        if (!_speaker.AtcTalking)
        {
            return false;
        }

        _speaker.PlayBlockedAsync();
        AddLog("Tracker", "Blocked: someone was still talking on the frequency. Wait for them to finish, then call.");
        Changed?.Invoke();
        return true;
    }

    /// <summary>A pilot button: the same as a spoken call, no microphone needed.</summary>
    public void Button(string text, DateTimeOffset now)
    {
        if (Controller is null || Blocked())
        {
            return;
        }

        // Buttons are turned into a full spoken call, station and callsign first, so they go
        // through the same parser as the microphone.
        string said = $"{Controller.StationName(Controller.State.Station)}, {Controller.Callsign}, {text}";
        if (FoTalks)
        {
            // The first officer makes the call for you.
            FoCall(Understand.Parse(said, Controller.Digits), said + ".", now);
            Changed?.Invoke();
            return;
        }

        Pilot(Understand.Parse(said, Controller.Digits), said, now);
    }

    /// <summary>The Read back button: reads back the instruction that is waiting.</summary>
    public void ReadBack(DateTimeOffset now)
    {
        if (Controller?.State.Pending is not { } p || Blocked())
        {
            return;
        }

        // Everything the pending instruction carries is read back.
        Heard heard = new(Intent.Readback, true, p.Runway, p.Altitude, p.Altitude >= Controller.TransitionFt, p.Heading, p.Speed, p.Squawk, p.Frequency, p.Qnh, HoldShort: p.HoldShort, Takeoff: p.Takeoff, Land: p.Land, LineUp: p.LineUp);
        // The station prefix before the first ", " is cut off, and the callsign goes at the end,
        // as in a readback.
        int comma = p.Spoken.IndexOf(", ", StringComparison.Ordinal);
        string text = comma > 0 ? p.Spoken[(comma + 2)..].TrimEnd('.') : p.Spoken;
        Pilot(heard, text + ", " + Controller.Callsign, now);
    }

    /// <summary>ATC is on but the controller isn't set up yet.</summary>
    public bool Starting => _speaker.Settings.AtcOn && Controller is null;

    /// <summary>
    /// An event in an area of the flight: the controllers say what they would at that point. True when ATC answered it, the
    /// runway is blocked, or there is no radio contact.
    /// </summary>
    public bool Happening(string area, string stage, DateTimeOffset now)
    {
        if (Controller is not { } ctrl || !_speaker.Settings.AtcOn)
        {
            return false;
        }

        long unix = now.ToUnixTimeSeconds();
        List<AtcCall> calls = ctrl.Happening(area, stage, unix);
        // A blocked runway or lost contact counts as answered even when no call is made.
        bool answered = calls.Count > 0 || ctrl.State.RunwayBlocked || ctrl.Muted(unix);
        if (calls.Count > 0)
        {
            Speak(calls);
        }

        Save();
        Changed?.Invoke();
        return answered;
    }

    /// <summary>
    /// One thing said to ATC: the reply is spoken and can change the flight, and a request for an airport goes on to find one.
    /// </summary>
    private void Pilot(Heard heard, string said, DateTimeOffset now)
    {
        AddLog("You", said);

        // No reply while radio contact is lost.
        AtcController ctrl = Controller!;
        if (ctrl.Muted(now.ToUnixTimeSeconds()))
        {
            _speaker.PlayBlockedAsync();
            AddLog("Tracker", "No reply: you've lost radio contact with ATC.");
            Changed?.Invoke();
            return;
        }

        // The pilot's call goes to the shared board too.
        Station station = ctrl.State.Station;
        string channel = ctrl.Channel;
        List<AtcCall> calls = ctrl.Pilot(heard, now.ToUnixTimeSeconds());
        if (ctrl.LastPilotCall is { } pilot)
        {
            Send(channel, "pilot", station, ctrl.Callsign, pilot);
        }

        Speak(calls);
        Save();
        Changed?.Invoke();

        // An airport request, once the arrival is set, goes to finding one.
        Intent asked = heard.Intent is Intent.Roger or Intent.Wilco ? heard.Also : heard.Intent;
        if ((asked is Intent.RequestDiversion or Intent.RequestNearest or Intent.RequestOptions) && ctrl.State.Step >= AtcStep.Airborne)
        {
            _ = FindAirportAsync(asked, heard.Airport, heard.Text);
        }
    }

    /// <summary>
    /// Finds an airport to go to: one of those offered before, the departure or destination when named, one looked up near the
    /// aircraft, or a list of nearby airports offered to choose from.
    /// </summary>
    private async Task FindAirportAsync(Intent want, string? name, string said)
    {
        if (Controller is not { } ctrl)
        {
            return;
        }

        AtcState state = ctrl.State;
        // Without a minimum runway in the setup, airports need at least 6000 ft.
        int minimum = ctrl.Setup.MinRunwayFt > 0 ? ctrl.Setup.MinRunwayFt : 6000;
        try
        {
            NearAirport? pick = null;
            string lower = said.ToLowerInvariant();
            // A previous offer is only used while the controller state still has it open too.
            if (_offered.Count > 0 && state.Offered.Count > 0)
            {
                // A divert with an open offer always takes the first offered airport. Ordinals are
                // matched by plain substring search, so "first" inside another word also counts.
                pick = lower.Contains("first") || want == Intent.RequestNearest ? _offered[0]
                    : lower.Contains("second") && _offered.Count > 1 ? _offered[1]
                    : lower.Contains("third") && _offered.Count > 2 ? _offered[2]
                    : name is null ? null : _offered.FirstOrDefault(a => Matches(a.Name, a.Municipality, a.Ident, name));
            }

            if (pick is null && name is not null && Matches(ctrl.Setup.From.Name, "", ctrl.Setup.From.Ident, name))
            {
                SpeakAndSave(ctrl.Divert(ctrl.Setup.From, ctrl.Setup.FromMetar, "returning to"));
                return;
            }

            if (pick is null && name is not null && Matches(ctrl.Setup.To.Name, "", ctrl.Setup.To.Ident, name))
            {
                SpeakAndSave(ctrl.Divert(ctrl.Setup.To, ctrl.Setup.ToMetar, "continuing to"));
                return;
            }

            if (pick is null)
            {
                // A radio request passes the spoken name as a filter. Other requests search by
                // position and runway length only.
                List<NearAirport> offer = await _api.AirportsNearAsync(state.LastLat, state.LastLon, minimum, want == Intent.RequestDiversion ? name : null);
                if (want == Intent.RequestOptions)
                {
                    // Nearby airports are offered to choose from.
                    _offered = offer;
                    SpeakAndSave(ctrl.Offer(offer));
                    return;
                }

                pick = offer.FirstOrDefault();
            }

            if (pick is null)
            {
                SpeakAndSave(ctrl.UnknownAirport(name));
                return;
            }

            AirportInfo airport = await _api.AirportAsync(pick.Ident);
            string? metar = null;
            try
            {
                metar = (await _api.WeatherAsync(pick.Ident))?.Metar;
            }
            catch
            {
                // No weather: the diversion goes ahead without it.
            }

            // Any pick that leads to a diversion clears the offer, so a later "second" can't pick
            // from an old list.
            _offered = [];
            SpeakAndSave(ctrl.Divert(airport, metar, "diverting to"));
            AddLog("Tracker", $"ATC is taking you to {airport.Name} ({airport.Ident}). For the flight to count there, choose Alternate and diversion on the Flight page.");
            Changed?.Invoke();
        }
        catch
        {
            AddLog("Tracker", "Couldn't reach the website to find airports. Try again, or ask to return.");
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Whether what was said names this airport: its identifier, or every word longer than two letters (bar airport,
    /// international and the) found in the airport's name or town.
    /// </summary>
    private static bool Matches(string airportName, string town, string ident, string said)
    {
        if (string.Equals(said, ident, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Words of two letters or fewer are ignored, so "JFK" matches as a word. If nothing is
        // left, only the identifier check above can match.
        List<string> words = said.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length > 2 && w is not ("airport" or "international" or "the"))
            .ToList();
        string haystack = (airportName + " " + town).ToLowerInvariant();
        return words.Count > 0 && words.All(w => haystack.Contains(w, StringComparison.Ordinal));
    }

    private void SpeakAndSave(List<AtcCall> calls)
    {
        Speak(calls);
        Save();
        Changed?.Invoke();
    }

    // The words speech recognition is primed with.
    private string Prompt()
    {
        AtcController ctrl = Controller!;
        string runway = ctrl.State.Runway.Length > 0 ? AtcWords.Runway(ctrl.State.Runway) + ". " : "";
        return ctrl.Callsign + ". " + runway + "Request clearance. Push and start. Taxi. Ready for departure. Flight level. " +
               "Heading. Request vectors. Squawk. Wilco. Unable. Standby.";
    }

    private void Speak(List<AtcCall> calls)
    {
        // Without radio contact only events get through.
        AtcController? ctrl = Controller;
        if (ctrl is not null && ctrl.Muted((_last?.At ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds()))
        {
            // Events still run without contact, so the app's notes keep up with the flight.
            calls = [.. calls.Where(c => c.Event is not null)];
        }

        foreach (AtcCall call in calls)
        {
            if (call.Event is { } eventText)
            {
                // An event: its first word is the name, the rest its argument.
                int at = eventText.IndexOf(' ');
                // For example, "atc_read" becomes _note("atc_read", ""), and "runway 27L" becomes
                // _note("runway", "27L").
                _note(at < 0 ? eventText : eventText[..at], at < 0 ? "" : eventText[(at + 1)..]);
                continue;
            }

            AddLog(Controller!.StationName(call.Station), call.Text);
            Send(Controller.ChannelOf(call.Station), "atc", call.Station, Controller.StationName(call.Station), call.Text);
            if (_speaker.Settings.AtcOn && _speaker.Pack.Ready)
            {
                _ = Say(call);
            }
        }

        Changed?.Invoke();
    }

    private async Task Say(AtcCall call)
    {
        try
        {
            await _speaker.SayAsync(call.Text, Voice(call.Station), VoiceEffect.Radio, VoiceRole.Atc);
        }
        catch
        {
            // No voice right now; the log still has the exchange.
        }
    }

    private string Voice(Station station) => StationVoice(station, Controller?.Faa == true);

    private void AddLog(string who, string text)
    {
        Log.Add((who, text));
        // The log keeps the last 12 lines; older ones drop off the front.
        if (Log.Count > 12)
        {
            Log.RemoveAt(0);
        }
    }

    public void End()
    {
        _mic.Stop();
        Controller = null;
        _flightId = 0;
        Log.Clear();
        // The saved state goes too, so the next BeginAsync starts fresh.
        if (File.Exists(_file))
        {
            File.Delete(_file);
        }

        Changed?.Invoke();
    }

    private Saved? Load()
    {
        try
        {
            return File.Exists(_file) ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(_file), Json) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    private void Save()
    {
        if (Controller is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(AppData.Folder);
            // Saved under the flight id, so Load only resumes that same flight.
            File.WriteAllText(_file, JsonSerializer.Serialize(new Saved(_flightId, Controller.Setup, Controller.State), Json));
        }
        catch (IOException)
        {
            // Best effort.
        }
    }

    private static readonly JsonSerializerOptions Json = new();

    private sealed record Saved(int FlightId, AtcSetup Setup, AtcState State);
}
