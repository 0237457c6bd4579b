namespace TorviRa.Core.Events;

/// <summary>Something the cabin chair notices once, never its thousandth repetition.</summary>
public sealed record Happening(string Area, string Stage, bool New = true);

public sealed class HappeningMoments
{
    /// <summary>Feeds a state in, gives the chair a moment's worth of it, <c>null</c> for nothing worth one.</summary>
    /// <returns>The moment to say, or <c>null</c> for nothing.</returns>
    public string? Feed(SimSample s, FlightPhase phase, long now)
    {
        // Times are measured from the first state fed in.
        _start ??= now;

        if (s.OnGround)
        {
            // Back on the ground after flying: the ground moments are over.
            if (_airborneAt != 0) return null;
            // Preflight needs at least 20 since the first feed, with the aircraft nearly stopped.
            if (phase == FlightPhase.Preflight && now - _start >= 20 && s.GroundSpeedKt < 1)
                return Once("preflight");
            // Taxiing, or moving faster than a nudge.
            return phase == FlightPhase.TaxiOut || s.GroundSpeedKt > 2 ? Once("pushback") : null;
        }

        _airborneAt = _airborneAt == 0 ? now : _airborneAt;
        switch (phase)
        {
            case FlightPhase.Takeoff:
            case FlightPhase.Climb:
                // This window is measured from the first airborne sample, whatever the phase was
                // then.
                if (now - _airborneAt is >= 20 and <= 240) return Once("departure");
                return phase == FlightPhase.Climb && s.AltFt >= 10000 ? Once("climb") : null;
            case FlightPhase.Cruise:
                // Said once 300 after reaching cruise, and a second time from 1500.
                _cruiseAt = _cruiseAt == 0 ? now : _cruiseAt;
                // With cruise reached at 1000, "cruise" fires from 1300 to 2499 and "cruise2" from
                // 2500 on. "cruise2" can fire even if "cruise" never did.
                return now - _cruiseAt >= 300 ? (now - _cruiseAt < 1500 ? Once("cruise") : Once("cruise2")) : null;
            case FlightPhase.Descent:
                return Once("descent");
            case FlightPhase.Approach:
                return Once("approach");
        }
        return null;
    }

    private string? Once(string moment)
    {
        // Each moment fires at most once for the life of this instance.
        if (!_done.Add(moment)) return null;
        return moment;
    }

    private readonly HashSet<string> _done = [];
    private long? _start;
    private long _airborneAt, _cruiseAt;
}
