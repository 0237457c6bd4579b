using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TorviRa.Core;
using TorviRa.Core.Cabin;
using TorviRa.Core.Voice;

namespace TorviRa;

/// <summary>
/// The cabin crew, running alongside a flight session.  It feeds the cabin
/// director, voices its cues, passes requests for the pilot to the flight log
/// and keeps its own saved state, so a relaunch resumes the same flight.
/// </summary>
public sealed class CabinService
{
    private const int LastStep = 10;
    private static readonly JsonSerializerOptions Json = new();
    private readonly string _file;
    private readonly Speaker _speaker;
    private CabinDirector? _director;
    private int _flightId;
    private FlightSession? _session;
    private bool _sending;
    private string? _weather;
    private string? _weatherFor;

    public CabinService(Speaker speaker)
    {
        _speaker = speaker;
        _file = Path.Combine(AppData.Folder, "cabin.json");
    }

    public CabinDirector? Director => _director;

    public void Begin(FlightSession session, BookingInfo booking, DateTimeOffset at)
    {
        // Calling Begin again for the session already running does nothing. Switching to a new
        // session unsubscribes the old one first, so notes are never handled twice.
        if (_director is not null && ReferenceEquals(_session, session)) return;
        if (_session is not null) _session.Noted -= OnNoted;
        _session = session;
        session.Noted += OnNoted;
        _flightId = session.State.FlightId;
        var saved = Load();
        // Saved cabin state is reused only when it belongs to this flight id. A file left over
        // from another flight is ignored and then overwritten by the Save below.
        if (saved is not null && saved.FlightId == _flightId)
        {
            _director = new CabinDirector(saved.Flight, saved.State);
            return;
        }
        _director = new CabinDirector(FlightFor(booking), null);
        // The first save happens right away, so a relaunch finds this flight even before any cue
        // fires.
        if (_director.HasPassengers) session.Note(at, "cabin_read", "");
        Save();
    }

    /// <summary>
    /// Passes the session's notes on to the director, except the ones this
    /// service writes itself.
    /// </summary>
    private void OnNoted(EventRecord record)
    {
        // Notes written by Send raise Noted too. Without this guard the director would hear its
        // own cues back as new events.
        if (_sending) return;
        _director?.Heard(record.Kind, record.Value, record.At);
    }

    private void Send(CabinCue cue, DateTimeOffset at)
    {
        if (_session is null) return;
        // The cue text is split at its first space into a kind and a value. "proc_miss
        // cabin_secure" gives kind "proc_miss" and value "cabin_secure". Text with no space is all
        // kind, with an empty value.
        var space = cue.Text.IndexOf(' ');
        var kind = space < 0 ? cue.Text : cue.Text[..space];
        var value = space < 0 ? "" : cue.Text[(space + 1)..];
        _sending = true;
        try
        {
            _session.Note(at, kind, value);
            // The miss is also recorded in the saved state events. That keeps it logged once per
            // flight, even across relaunches.
            if (kind == "cabin_late" && _director is { } director && !director.State.Events.Contains("proc_miss cabin_secure"))
            {
                director.State.Events.Add("proc_miss cabin_secure");
                _session.Note(at, "proc_miss", "cabin_secure");
            }
        }
        finally { _sending = false; }
    }

    /// <summary>
    /// The cabin flight for a booking.  Ferry and check flights carry no
    /// passengers; otherwise the plan's count is used, or 85% of the seats.
    /// The site's class list gives the layout when it has one.
    /// </summary>
    public static CabinFlight FlightFor(BookingInfo booking)
    {
        var ferry = booking.Kind is "ferry" or "check";
        var layout = booking.Cabin is { Classes.Count: > 0 } cabin
            ? CabinLayouts.FromSite(booking.Type, cabin.Classes.Select(c => (c.Code, c.Name, c.Seats)), cabin.Crew)
            : null;
        // A ferry or check flight is 0 even when the plan gives a count. Without a plan count, 180
        // seats gives (int)(180 * 0.85) = 153, with the fraction truncated.
        var passengers = ferry ? 0 : booking.Plan?.Passengers ?? (int)(((layout ?? CabinLayouts.For(booking.Type, 0)).Seats) * 0.85);
        // The plan's enroute minutes count only when positive; otherwise the booking's estimate is
        // used.
        var estimate = booking.Plan?.EnrouteMinutes is > 0 and var minutes ? minutes : booking.Estimate;
        var airline = booking.IsFree ? booking.AirlineName : "Northwind Airways";
        return new CabinFlight(booking.Flight, booking.Type, booking.ToName, passengers, estimate,
            DateOnly.FromDateTime(DateTime.UtcNow), layout, airline);
    }

    public bool Emergency { get; set; }

    public void Feed(SimSample sample, FlightPhase phase)
    {
        if (_director is null) return;
        _director.UseGsx = _speaker.Settings.UseGsx;
        _director.Emergency = Emergency;
        // The state is snapshotted as JSON before feeding, so a change can be detected by
        // comparing text.
        var before = JsonSerializer.Serialize(_director.State, Json);
        var cues = _director.Feed(sample, phase);
        foreach (var cue in cues)
        {
            // A cue meant for the pilot goes into the flight log, not the cabin.
            if (cue.Kind == CueKind.Event) { Send(cue, sample.At); continue; }
            Play(cue);
        }
        // The state can change without any cue, so save whenever it changed.
        if (cues.Count > 0 || JsonSerializer.Serialize(_director.State, Json) != before) Save();
    }

    public void Go(SimSample? sample)
    {
        if (_director is null) return;
        // CaptainGo is read before Go, because the acknowledgement depends on what was being
        // called before the go took effect.
        var calling = _director.CaptainGo;
        _director.Go(sample?.At.ToUnixTimeSeconds() ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        Save();
        // Acknowledge the captain's go for boarding or deboarding.
        if (calling is "Start boarding" or "Start deboarding")
            Interphone(calling == "Start boarding" ? "Thanks, captain. We'll start boarding now." : "Thanks, captain. We'll let them off.");
    }

    /// <summary>
    /// The weather at an airport in words, fetched once per airport.
    /// </summary>
    public async Task<string?> WeatherAsync(TrackerApi api, string ident)
    {
        // Only the last airport is cached. A failed fetch clears _weatherFor as well, so the
        // next call tries again and this one returns null.
        if (_weatherFor == ident) return _weather;
        try
        {
            var metar = (await api.WeatherAsync(ident)).Metar;
            _weather = CaptainAnnouncements.DescribeMetar(metar);
            _weatherFor = ident;
        }
        catch { _weather = null; _weatherFor = null; }
        return _weather;
    }

    public async Task AnnounceAsync(Announcement kind, TrackerApi api, BookingInfo? booking, SimSample? sample, bool firstOfficer = false)
    {
        if (_director is null) return;
        var at = sample?.At ?? DateTimeOffset.UtcNow;
        var now = at.ToUnixTimeSeconds();
        // Announcements addressed to the crew carry no weather.
        var weather = booking is null || CaptainAnnouncements.ToCrew(kind) ? null : await WeatherAsync(api, booking.To);
        var text = CaptainAnnouncements.Text(kind, _director.Flight, _director.MinutesLeft(now), weather);
        // Spoken by the first officer, the words name him instead of the captain.
        if (firstOfficer) text = text.Replace("this is your captain", "this is your first officer", StringComparison.Ordinal);
        var cue = _director.Announced(kind, now);
        if (cue is not null) Send(cue, DateTimeOffset.FromUnixTimeSeconds(now));
        Save();
        // The cue is logged and the state saved even when the voice pack is not ready; only the
        // speech is skipped.
        if (!_speaker.Pack.Ready) return;
        try
        {
            await _speaker.ChimeAsync(false, VoiceRole.Captain);
            await _speaker.SayAsync(text, firstOfficer ? "bm_fable*3+bm_daniel" : "bm_george", VoiceEffect.Cabin, VoiceRole.Captain);
        }
        catch { }
        if (kind == Announcement.CrewToFlightDeck)
            Interphone($"Captain, it's {_director?.People.Purser.Name.Split(' ')[0]}. I'm on my way up.");
    }

    /// <summary>
    /// Records an announcement that was voiced elsewhere, so its cue is not
    /// spoken again.
    /// </summary>
    public void MarkAnnounced(Announcement kind, SimSample? sample)
    {
        if (_director is null) return;
        var at = sample?.At ?? DateTimeOffset.UtcNow;
        var cue = _director.Announced(kind, at.ToUnixTimeSeconds());
        if (cue is not null) Send(cue, at);
        Save();
    }

    /// <summary>The purser calls the flight deck; false when the cabin stays silent.</summary>
    public bool Interphone(string text)
    {
        if (_director is null || !_director.HasPassengers || !_speaker.Settings.CabinOn || !_speaker.Pack.Ready) return false;
        Play(new CabinCue(CueKind.Interphone, text, _director.People.Purser.Voice));
        return true;
    }

    public string? EventSeat { get; set; }

    public string SeatFor(string area)
    {
        if (_director is not { HasPassengers: true }) return "";
        var seats = _director.People.Passengers;
        // The seat is a fixed pick for a flight and area. Flight 100 and area "galley" give 3100 +
        // 42 + 103 = 3245, taken modulo the passenger count. Casting to uint keeps the index
        // non-negative if the sum overflows.
        return seats[(int)((uint)(_flightId * 31 + area.Length * 7 + area[0]) % (uint)seats.Count)].Seat;
    }

    public void Finish()
    {
        // A flight that ends before the cabin's last step still gets the
        // crew's goodbye.
        if (_director is { HasPassengers: true } d && (int)d.State.Step < LastStep)
            Play(new CabinCue(CueKind.Pa, CabinScript.Goodbye(d.Flight), d.People.Purser.Voice));
        End();
    }

    public void End()
    {
        if (_session is not null)
        {
            _session.Noted -= OnNoted;
            _session = null;
        }
        _director = null;
        _flightId = 0;
        EventSeat = null;
        // Deleting the file makes the next Begin start a fresh cabin instead of resuming this one.
        if (File.Exists(_file)) File.Delete(_file);
    }

    private void Play(CabinCue cue)
    {
        if (cue.Kind == CueKind.Event || !_speaker.Settings.CabinOn || !_speaker.Pack.Ready) return;
        // Speech runs without being awaited; Say swallows its own errors, so a failed voice never
        // stops the feed.
        _ = Say(cue);
    }

    private async Task Say(CabinCue cue)
    {
        try
        {
            if (cue.Kind == CueKind.Interphone)
            {
                await _speaker.ChimeAsync(true, VoiceRole.Crew);
                await _speaker.SayAsync(cue.Text, cue.Voice, VoiceEffect.Cabin, VoiceRole.Crew);
            }
            else
            {
                await _speaker.ChimeAsync(false, VoiceRole.Crew);
                await _speaker.SayAsync(cue.Text, cue.Voice, VoiceEffect.Cabin, VoiceRole.Crew);
            }
        }
        catch { }
    }

    private Saved? Load()
    {
        // A missing, unreadable or malformed file counts as no saved state.
        try { return File.Exists(_file) ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(_file), Json) : null; }
        catch (Exception ex) when (ex is IOException or JsonException) { return null; }
    }

    private void Save()
    {
        if (_director is null) return;
        try
        {
            // The folder may not exist yet on a first run.
            Directory.CreateDirectory(AppData.Folder);
            File.WriteAllText(_file, JsonSerializer.Serialize(new Saved(_flightId, _director.Flight, _director.State), Json));
        }
        catch (IOException) { }
    }

    private sealed record Saved(int FlightId, CabinFlight Flight, CabinState State);
}
