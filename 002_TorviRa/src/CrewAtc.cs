using TorviRa.Core;
using TorviRa.Core.Atc;
using TorviRa.Core.Voice;

namespace TorviRa;

/// <summary>
/// The captain's ATC from a shared-cockpit co-pilot seat: what the captain's controllers and
/// the frequency say is heard here through the tracker site, and the co-pilot's own calls go
/// back to the captain's controller, which answers them as it does the captain's.
/// </summary>
public sealed class CrewAtc
{
    private readonly Speaker _speaker;
    private readonly CaptainPa _pa;
    private readonly TrackerApi _api;
    /// <summary>Calls waiting to go, each with the words said.</summary>
    private readonly List<(Heard Call, string Said)> _outbox = [];
    private long _after = -1;
    private DateTimeOffset _next;
    private bool _exchanging;
    /// <summary>This seat's radio key started the recording, not the captain's PA.</summary>
    private bool _keyed;

    public CrewAtc(Speaker speaker, CaptainPa pa, TrackerApi api)
    {
        _speaker = speaker;
        _pa = pa;
        _api = api;
    }

    /// <summary>Whether the captain's flight is live for this seat.</summary>
    public bool Live { get; private set; }

    /// <summary>The captain's flight number.</summary>
    public string Flight { get; private set; } = "";

    /// <summary>The captain's radio: station, pending instruction, squawk, frequency.</summary>
    public CrewState? State { get; private set; }

    /// <summary>Whether the microphone is recording.</summary>
    public bool Listening => _pa.Recording;

    /// <summary>The seat's radio log, who said what, the last 12 lines.</summary>
    public List<(string Who, string Text)> Log { get; } = new();

    /// <summary>Fires on the UI thread or off it; the window hops over itself.</summary>
    public event Action? Changed;

    /// <summary>With each sim sample while the seat is flying: one exchange at a time, at the board's pace.</summary>
    public void Tick()
    {
        if (!_exchanging && (DateTimeOffset.UtcNow >= _next || _outbox.Count > 0))
        {
            // ExchangeAsync catches its own errors, and _exchanging stops overlapping runs.
            _ = ExchangeAsync();
        }
    }

    /// <summary>The seat is no longer flying: everything is forgotten.</summary>
    public void Stop()
    {
        if (_keyed && _pa.Recording) _pa.Stop();
        _keyed = false;
        bool had = Live || State is not null || Log.Count > 0;
        Live = false;
        State = null;
        Flight = "";
        Log.Clear();
        _outbox.Clear();
        _after = -1;
        if (had) Changed?.Invoke();
    }

    private async Task ExchangeAsync()
    {
        _exchanging = true;
        // One call goes with each request; it leaves the queue only once the site has it.
        (Heard Call, string Said)? sending = _outbox.Count > 0 ? _outbox[0] : null;
        try
        {
            CrewRadioReply reply = await _api.CrewRadioAsync(_after, sending?.Call, sending?.Said);
            if (sending is not null && _outbox.Count > 0) _outbox.RemoveAt(0);
            Live = reply.Live;
            Flight = reply.Flight ?? "";
            State = reply.State;
            _after = reply.Last;
            foreach (RadioIn item in reply.Heard ?? [])
            {
                Hear(item);
            }
            _next = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(reply.Interval, 1, 60));
        }
        catch
        {
            // Any failure backs off for 15 seconds; the call waiting stays queued.
            _next = DateTimeOffset.UtcNow.AddSeconds(15);
        }
        finally
        {
            _exchanging = false;
        }
        Changed?.Invoke();
    }

    /// <summary>A transmission on the captain's frequency: logged, and spoken when ATC voices are on.</summary>
    private void Hear(RadioIn item)
    {
        AddLog(item.StationName, item.Text);
        if (!_speaker.Settings.AtcOn || !_speaker.Pack.Ready)
        {
            return;
        }

        string voice = item.Speaker == "atc"
            ? AtcService.StationVoice((Station)item.Station, State?.Faa == true)
            : AtcService.PilotVoice(item.Voice, item.Speaker == "crew");
        _speaker.SayAsync(item.Text, voice, VoiceEffect.Radio, VoiceRole.Atc).ContinueWith(_ => { });
    }

    /// <summary>Push to talk: the microphone goes on, unless someone is talking.</summary>
    public void RadioDown()
    {
        if (Blocked())
        {
            return;
        }

        try
        {
            _pa.Start();
            _keyed = true;
        }
        catch (Exception ex)
        {
            AddLog("Tracker", "The microphone didn't start (" + ex.Message + "). Choose your microphone in Settings.");
        }
        Changed?.Invoke();
    }

    /// <summary>On every radio release: what was said goes to the captain's controller.</summary>
    public async Task RadioUpAsync()
    {
        if (!_keyed || !_pa.Recording)
        {
            return;
        }

        _keyed = false;
        float[] samples = _pa.Stop();
        Changed?.Invoke();
        // As in AtcService: under a third of a second holds no call.
        if (State is null || samples.Length < 5333)
        {
            return;
        }

        bool silent = samples.Max(Math.Abs) < 0.01f;
        string said;
        try
        {
            said = silent ? "" : await _pa.TranscribeAsync(samples, Prompt());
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

        Send(Understand.Parse(said, Digits), said);
    }

    /// <summary>A reply button: the words a co-pilot would say, station and callsign first.</summary>
    public void Button(string text)
    {
        if (State is not { } s || Blocked())
        {
            return;
        }

        string said = $"{s.Station}, {s.Callsign}, {text}";
        Send(Understand.Parse(said, Digits), said);
    }

    /// <summary>The Read back button: the captain's controller's own readback of what is pending.</summary>
    public void ReadBack()
    {
        if (State is not { Readback: { } heard } s || Blocked())
        {
            return;
        }

        // As the captain's Read back: the station prefix off, the callsign at the end.
        int comma = s.Pending.IndexOf(", ", StringComparison.Ordinal);
        string text = comma > 0 ? s.Pending[(comma + 2)..].TrimEnd('.') : s.Pending;
        Send(heard, text + ", " + s.Callsign);
    }

    private void Send(Heard call, string said)
    {
        AddLog("Co-pilot", said);
        _outbox.Add((call, said));
        Changed?.Invoke();
        if (!_exchanging)
        {
            _ = ExchangeAsync();
        }
    }

    /// <summary>While someone is talking on the frequency, a call is blocked.</summary>
    private bool Blocked()
    {
        if (!_speaker.AtcTalking)
        {
            return false;
        }

        _ = _speaker.PlayBlockedAsync();
        AddLog("Tracker", "Blocked: someone was still talking on the frequency. Wait for them to finish, then call.");
        Changed?.Invoke();
        return true;
    }

    /// <summary>The digits of the captain's flight number, which the callsign is read from.</summary>
    private string Digits => new(Flight.Where(char.IsDigit).ToArray());

    // The words speech recognition is primed with.
    private string Prompt() =>
        (State?.Callsign ?? "") + ". Request clearance. Push and start. Taxi. Ready for departure. Flight level. " +
        "Heading. Request vectors. Squawk. Wilco. Unable. Standby.";

    private void AddLog(string who, string text)
    {
        Log.Add((who, text));
        // The log keeps the last 12 lines, as the captain's does.
        if (Log.Count > 12)
        {
            Log.RemoveAt(0);
        }
    }
}
