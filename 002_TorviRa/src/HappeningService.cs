using TorviRa.Core;
using TorviRa.Core.Events;

namespace TorviRa;

/// <summary>
/// The things that happen on a flight: at each of its moments the site says whether something
/// happens, and what does is told by the crew and the captain's line, answered by ATC, and made
/// real in the aircraft when the pilot has real failures on.
/// </summary>
public sealed class HappeningService
{
    private readonly TrackerApi _api;
    private readonly Speaker _speaker;
    private readonly AtcService _atc;
    private readonly Func<CabinService> _cabin;
    private readonly Action<string> _message;
    private readonly FailureService _failures;
    private readonly Action<string, string> _note;
    private HappeningMoments _moments = new();
    /// <summary>-1 matches no flight, so the first sample starts afresh.</summary>
    private int _flightId = -1;
    private bool _cleared;
    private bool _asking;
    /// <summary>The latest sample, for a happening the site answers a little later.</summary>
    private SimSample? _last;
    /// <summary>The area the demo flight plays, chosen here instead of by the site.</summary>
    private string? _demoArea;

    public HappeningService(TrackerApi api, Speaker speaker, AtcService atc, Func<CabinService> cabin,
        Action<string> message, FailureService failures, Action<string, string> note)
    {
        _api = api;
        _speaker = speaker;
        _atc = atc;
        _cabin = cabin;
        _message = message;
        _failures = failures;
        _note = note;
    }

    /// <summary>True while the first officer has control: nothing new happens.</summary>
    public bool Paused { get; set; }

    /// <summary>With each tracked sample, on the UI thread.</summary>
    public void Feed(int flightId, SimSample s, FlightPhase phase)
    {
        // Always, paused or not: it keeps failure.txt alive in the sim.
        _failures.Feed(flightId, s);
        _last = s;
        if (flightId != _flightId)
        {
            _flightId = flightId;
            _moments = new();
            _cleared = false;
        }

        // Landed and slowed down: the failures set for the flight are taken off the aircraft.
        if (!_cleared && phase is FlightPhase.TaxiIn or FlightPhase.Parked)
        {
            _cleared = true;
            _failures.Clear();
        }

        if (Paused || _moments.Feed(s, phase, s.At.ToUnixTimeSeconds()) is not { } moment)
        {
            return;
        }

        if (_demoArea is { } area)
        {
            if (DemoStage(area, moment) is { } stage) Play(new Happening(area, stage), s);
            return;
        }

        // One question at a time; a moment that finds one still out is let go.
        if (!_asking)
        {
            _ = AskAsync(flightId, moment, s);
        }
    }

    /// <summary>
    /// The demo flight, which the site doesn't know: an area named here plays each of its stages
    /// at its moment; with none, the site's own rate still decides.
    /// </summary>
    public void Demo(string? preset)
    {
        _demoArea = HappeningScript.Moments.Keys.FirstOrDefault(k => string.Equals(k, preset, StringComparison.OrdinalIgnoreCase));
        _flightId = -1;
    }

    /// <summary>The demo flight is over: the next flight asks the site again.</summary>
    public void EndDemo()
    {
        _demoArea = null;
        _flightId = -1;
    }

    /// <summary>
    /// The stage an area plays at a moment. Where two stages share a moment, the one that
    /// matters is played, so the demo reaches the real failures.
    /// </summary>
    private static string? DemoStage(string area, string moment)
    {
        var (hint, occurrence, matters) = HappeningScript.Moments[area];
        return moment == matters ? "matters" : moment == occurrence ? "occurrence" : moment == hint ? "hint" : null;
    }

    private async Task AskAsync(int flightId, string moment, SimSample s)
    {
        _asking = true;
        try
        {
            // The site applies the pilot's choice of realism events.
            HappeningReply? reply = await _api.HappeningAsync(flightId, moment);
            if (reply?.Event is { New: true } h && flightId == _flightId)
            {
                Play(h, _last ?? s);
            }
        }
        catch
        {
            // Nothing happens at this moment.
        }
        finally
        {
            _asking = false;
        }
    }

    private void Play(Happening h, SimSample s)
    {
        CabinService cabin = _cabin();
        string seat = cabin.SeatFor(h.Area);
        cabin.EventSeat = seat;
        var (quirky, captain) = HappeningScript.Lines(h.Area, h.Stage, seat);
        _atc.Happening(h.Area, h.Stage, s.At);
        if (_failures.Start(h, s) is { } failure)
        {
            _note("failure", failure);
        }

        // The bird and the lightning are heard before anyone speaks of them.
        if (_speaker.Settings.CabinOn && (h.Area, h.Stage) is ("wildlife", "occurrence" or "matters") or ("weather", "occurrence"))
        {
            _speaker.BangAsync(h.Stage == "matters").ContinueWith(_ => { });
        }

        if (quirky is not null)
        {
            cabin.Interphone(quirky);
        }

        if (captain.Length > 0)
        {
            _message(captain);
        }
    }
}
