/*
 * Turns a stream of simulator telemetry samples into a flight phase state machine, a thinned track
 * of points and a numbered list of events. Feed is the only per-sample entry point. It measures
 * the time since the previous sample, skips paused or loading samples and tracks fuel. It then
 * runs Watch, Advance, WatchProcedures and WatchComfort in that order, saves the airborne values
 * that a later touchdown needs, and decides whether to add a track point. All lasting state lives
 * in RecorderState, so passing a saved state resumes a flight, and every event is also raised
 * through Noted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorviRa.Core;

/// <summary>
/// What happens during one flight, read out of raw SimConnect telemetry.
/// Pure logic: Feed samples one at a time, with the sample's own time.
/// </summary>
public sealed class FlightRecorder
{
    /// <summary>
    /// Track points are added at most every 15 seconds in the air and every 30 on the ground, plus
    /// on every phase change.
    /// </summary>
    private const double AirborneEverySeconds = 15;
    private const double GroundEverySeconds = 30;
    /// <summary>
    /// Each sample's elapsed time is capped, so a long stall in sample delivery adds at most 60
    /// seconds to active and calm-cruise time.
    /// </summary>
    private const double MaxGapSeconds = 60;
    /// <summary>
    /// A stop counts as parked after 15 seconds with engines off, or after 300 seconds with only
    /// the parking brake set.
    /// </summary>
    private const double EnginesOffHoldSeconds = 15;
    private const double BrakeOnlyHoldSeconds = 300;
    private const double BounceSeconds = 20;
    /// <summary>
    /// Altitude must move this far from the turn mark to switch between climb, cruise and descent.
    /// </summary>
    private const double ReversalFeet = 1000;
    /// <summary>
    /// Altitude staying within 300 ft of a reference for 300 seconds counts as level flight.
    /// </summary>
    private const double LevelSeconds = 300, LevelBandFeet = 300;
    private const double LowestCruiseAfterDescentFeet = 10000;
    /// <summary>
    /// The leave limits are wider than the entry limits, so an aircraft hovering at one boundary
    /// does not flip between phases.
    /// </summary>
    private const double ApproachWithinNm = 25, ApproachBelowFeet = 5000;
    private const double ApproachLeftNm = 35, ApproachLeftFeet = 7000;
    private const double GoAroundFeet = 500;
    /// <summary>
    /// Short final needs a descent faster than 100 fpm, within 5 nm and below 2500 ft above the
    /// destination; it ends only beyond 7 nm or 3500 ft.
    /// </summary>
    private const double FinalWithinNm = 5, FinalBelowFeet = 2500;
    private const double FinalLeftNm = 7, FinalLeftFeet = 3500;
    private const double FinalDescendingFpm = -100;

    private const double TenThousandFeet = 10000;
    private const double SpeedLimitKt = 260;
    private const double TaxiLimitKt = 30, TaxiLightsFromKt = 8;
    /// <summary>
    /// A steep bank starts above 35 degrees and ends only at or below 30, so a bank wavering around
    /// 35 stays one episode.
    /// </summary>
    private const double SteepBankDeg = 35, SteepBankEndsDeg = 30;
    private const long SteepBankSeconds = 5;
    private const double HighG = 1.35, LowG = 0.7;
    private const long GForceEventEverySeconds = 60;
    /// <summary>
    /// A sample-to-sample g change of at least 0.12 is a bump; three bumps within 60 seconds make
    /// the air rough.
    /// </summary>
    private const double BumpG = 0.12;
    private const int RoughBumps = 3;
    private const long RoughWindowSeconds = 60;
    private const long BeltsOffRoughSeconds = 30;

    /// <summary>
    /// Points and Events always start empty, even when a saved state is resumed.
    /// </summary>
    public FlightRecorder(RecorderState? state = null)
    {
        State = state ?? new RecorderState();
        Points = new List<PointRecord>();
        Events = new List<EventRecord>();
    }

    public RecorderState State { get; }
    public bool Rough { get; private set; }
    public List<PointRecord> Points { get; }
    public List<EventRecord> Events { get; }

    public FlightPhase Phase => State.Phase;
    public bool Complete => State.Phase == FlightPhase.Parked;
    public int ActiveSeconds => (int)State.ActiveSeconds;

    /// <summary>
    /// Null until both readings exist, and clamped at zero if fuel rose; for example, start 10000
    /// and last 8500.4 gives 1499.
    /// </summary>
    public int? FuelUsedLb =>
        State.FuelStartLb is { } start && State.FuelLastLb is { } last ? (int)Math.Max(0, start - last) : null;

    public void Feed(SimSample s)
    {
        // Parked is final, so samples after on-block are ignored.
        if (Complete) return;

        var now = s.At.ToUnixTimeSeconds();
        // Example: previous sample at 100 and this one at 190 gives 90, clamped to 60; a clock
        // going backwards gives 0; the first sample gives 0.
        double gap = State.LastSampleAt.HasValue
            ? Math.Clamp(now - State.LastSampleAt!.Value, 0, MaxGapSeconds)
            : 0;
        // The timestamp is stored before the pause check, so time spent paused is not counted once
        // samples resume.
        State.LastSampleAt = now;

        // A crash is noted once per flight, and never in preflight.
        if (s.Crashed && !State.Crashed && State.Phase != FlightPhase.Preflight)
        {
            State.Crashed = true;
            AddEvent(now, "crash", "");
        }

        // Clearing LevelAlt makes Airborne restart its level timer after a pause or a loading
        // screen.
        if (s.Paused || IsLoading(s))
        {
            State.LevelAlt = null;
            return;
        }

        // Before takeoff the baseline follows the tank down only through refuelling or engine-off
        // periods, so fuel used counts from the last engine-running, non-refuelled state; && binds
        // tighter than ||.
        if (State.FuelStartLb == null || !State.TookOff && (s.FuelLb > State.FuelStartLb || !s.EngineRunning))
        {
            State.FuelStartLb = s.FuelLb;
        }
        State.FuelLastLb = s.FuelLb;

        if (State.Phase != FlightPhase.Preflight) State.ActiveSeconds += gap;

        // Watch runs before the phase moves on; WatchProcedures and WatchComfort then see the
        // updated phase.
        Watch(s, now);

        var before = State.Phase;
        Advance(s, now);
        WatchProcedures(s, now);
        WatchComfort(s, now, gap);

        // These run after Advance, so when the first ground sample calls Land it still sees the
        // values from the last airborne sample.
        if (!s.OnGround)
        {
            State.LastAirborneVs = s.VerticalFpm;
            State.TouchdownBefore = s.TouchdownFpm;
            State.LastAirborneIas = s.IasKt;
            State.LastAirborneGs = s.GroundSpeedKt;
            State.LastAirborneBank = s.BankDeg;
            State.LastAirbornePitch = s.PitchDeg;
            State.TouchdownBankBefore = s.TouchdownBankDeg;
            State.TouchdownPitchBefore = s.TouchdownPitchDeg;
        }

        double every = s.OnGround ? GroundEverySeconds : AirborneEverySeconds;
        if (State.Phase != before
            || State.LastPointAt == null
            || now - State.LastPointAt >= every)
        {
            Points.Add(new PointRecord(
                State.NextPointSeq++,
                now,
                Math.Round(s.Lat, 6),
                Math.Round(s.Lon, 6),
                (int)s.AltFt,
                (int)s.GroundSpeedKt,
                (int)Math.Round(s.Heading) % 361,
                (int)s.VerticalFpm,
                State.Phase.ToString().ToLowerInvariant()));
            State.LastPointAt = now;
        }
    }

    /// <summary>
    /// A position within 0.05 degrees of 0,0 or of 0,90 is treated like a pause and the sample is
    /// skipped.
    /// </summary>
    private static bool IsLoading(SimSample s) =>
        Math.Abs(s.Lat) < 0.05 && (Math.Abs(s.Lon) < 0.05 || Math.Abs(s.Lon - 90) < 0.05);

    /// <summary>
    /// Each alert here is edge-triggered: it fires when the flag turns on, and the stored flag
    /// stops repeats while it stays on.
    /// </summary>
    private void Watch(SimSample s, long now)
    {
        if (s.Slew && !State.Slewing) AddEvent(now, "slew", "");
        State.Slewing = s.Slew;

        // Noted at each new highest rate.
        if (s.SimRate > State.HighestRate + 0.01)
        {
            State.HighestRate = s.SimRate;
            AddEvent(now, "sim_rate", s.SimRate.ToString("0.##", CultureInfo.InvariantCulture));
        }

        if (s.Overspeed && !State.Overspeeding)
            AddEvent(now, "overspeed", ((int)s.IasKt).ToString());
        State.Overspeeding = s.Overspeed;

        if (s.Stall && !State.Stalling)
            AddEvent(now, "stall", ((int)s.IasKt).ToString());
        State.Stalling = s.Stall;

        if (s.Squawk is { } code)
        {
            if (!State.SquawkRead)
            {
                State.SquawkRead = true;
                AddEvent(now, "squawk_read", "");
            }
            // An emergency code is noted when the squawk changes to it, so holding 7700 logs one
            // event.
            if (code is 7500 or 7600 or 7700 && code != State.LastSquawk)
                AddEvent(now, "squawk", code.ToString());
            State.LastSquawk = code;
        }

        if (s.EnginesBurning is { } burning && burning.Count > 0)
        {
            var before = State.EnginesBurning;
            // Engines are compared index by index only when the count is unchanged, after takeoff
            // and in the air; the event value is the 1-based engine number.
            if (before != null && before.Count == burning.Count && State.TookOff && !s.OnGround) {
                for (int i = 0; i < burning.Count; i++)
                    if (before[i] && !burning[i]) AddEvent(now, "engine_out", (i + 1).ToString());
            }
            State.EnginesBurning = burning.ToList();
        }
    }

    /// <summary>
    /// When the sim reports none of these switches, procedure checks are skipped; proc_read marks
    /// the first sample that had any of them.
    /// </summary>
    private void WatchProcedures(SimSample s, long now)
    {
        if (s.LandingLight == null && s.BeaconLight == null && s.StrobeLight == null
            && s.NavLight == null && s.TaxiLight == null && s.Seatbelts == null)
            return;
        if (!State.ProceduresRead)
        {
            State.ProceduresRead = true;
            AddEvent(now, "proc_read", "");
        }

        var phase = State.Phase;
        bool below10000 = !s.OnGround && s.AltFt < TenThousandFeet;

        // Each check gets its broken condition and a grace period in seconds; a switch the sim
        // does not report (null) never counts as off.
        Procedure(now, "landing_lights", below10000 && s.LandingLight == false, 60);
        Procedure(now, "seatbelts", (phase is FlightPhase.TaxiOut or FlightPhase.TaxiIn
            || phase is FlightPhase.Takeoff or FlightPhase.Landing
            || phase == FlightPhase.Approach) && s.Seatbelts == false, 90);
        Procedure(now, "beacon", s.EngineRunning && s.BeaconLight == false, 60);
        Procedure(now, "strobes", phase is FlightPhase.Takeoff or FlightPhase.Landing
            && s.OnGround && s.StrobeLight == false, 10);
        Procedure(now, "nav_lights", s.EngineRunning && s.NavLight == false, 60);
        Procedure(now, "taxi_lights", phase is FlightPhase.TaxiOut or FlightPhase.TaxiIn
            && s.GroundSpeedKt > TaxiLightsFromKt && s.TaxiLight == false, 90);
        Procedure(now, "speed_250", below10000 && s.IasKt > SpeedLimitKt, 30);
        Procedure(now, "taxi_speed", phase is FlightPhase.TaxiOut or FlightPhase.TaxiIn
            && s.GroundSpeedKt > TaxiLimitKt, 20);
    }

    // The grace timer sits before each miss, so one spike reads clean.
    private void Procedure(long now, string check, bool broken, long graceSeconds)
    {
        // Any clean sample removes the timer, so the grace period restarts from zero on the next
        // miss.
        if (!broken) { State.ProcedureSince.Remove(check); return; }
        if (!State.ProcedureSince.TryGetValue(check, out var since)) { State.ProcedureSince[check] = now; return; }
        // Each check is missed at most once per flight. Example: taxi speed broken at 100, 110 and
        // 120 starts the timer at 100 and notes the miss at 120.
        if (now - since >= graceSeconds && !State.ProcedureMissed.Contains(check))
        {
            State.ProcedureMissed.Add(check);
            AddEvent(now, "proc_miss", check);
        }
    }

    /// <summary>
    /// Comfort tracking needs g-force data; on the ground every in-air tracker is reset and any
    /// steep bank in progress is closed out.
    /// </summary>
    private void WatchComfort(SimSample s, long now, double gap)
    {
        if (s.GForce is not { } g) return;

        if (!State.ComfortRead) { State.ComfortRead = true; AddEvent(now, "pax_read", ""); }

        if (s.OnGround)
        {
            EndSteepBank(now);
            State.LastGForce = null;
            State.BumpsAt.Clear();
            State.BeltsOffRoughSince = null;
            State.BeltsOffRoughNoted = false;
            return;
        }

        if (s.BankDeg is { } b && Math.Abs(b) > SteepBankDeg)
        {
            State.SteepBankSince ??= now;
            State.SteepBankPeak = Math.Max(State.SteepBankPeak, Math.Abs(b));
            // The bank is noted only once it has stayed steep for 5 seconds; the event itself is
            // written when the bank ends.
            State.SteepBankNoted |= now - State.SteepBankSince >= SteepBankSeconds;
        }
        else if (s.BankDeg is not null && Math.Abs((double)s.BankDeg) <= SteepBankEndsDeg)
        {
            EndSteepBank(now);
        }

        // G-force events are throttled to one per 60 seconds.
        if ((g > HighG || g < LowG)
            && (State.LastGForceEventAt is not { } last || now - last >= GForceEventEverySeconds))
        {
            State.LastGForceEventAt = now;
            AddEvent(now, "pax_gforce", g.ToString("0.00", CultureInfo.InvariantCulture));
        }

        // Example: g of 1.00, 1.15, 0.98 and 1.12 at 0, 15, 30 and 45 seconds makes bumps at 15,
        // 30 and 45, which is rough air.
        if (State.LastGForce is { } before && Math.Abs(g - before) >= BumpG)
            State.BumpsAt.Add(now);
        State.LastGForce = g;
        State.BumpsAt.RemoveAll(at => now - at > RoughWindowSeconds);

        bool rough = State.BumpsAt.Count >= RoughBumps;
        Rough = rough;

        // Noted once after 30 continuous seconds of rough air with belts off.
        if (rough && s.Seatbelts == false && !State.Unattended)
        {
            State.BeltsOffRoughSince ??= now;
            if (now - State.BeltsOffRoughSince >= BeltsOffRoughSeconds
                && !State.BeltsOffRoughNoted)
            {
                State.BeltsOffRoughNoted = true;
                AddEvent(now, "pax_rough_belts", "");
            }
        }
        else
        {
            State.BeltsOffRoughSince = null;
            // The noted flag clears only once the air is calm, so toggling the belts in the same
            // rough spell does not repeat the event.
            if (!rough) State.BeltsOffRoughNoted = false;
        }

        // Calm cruise time is counted only while the belt state is known, giving the two numbers
        // of the pax_cruise event.
        if (State.Phase == FlightPhase.Cruise && !rough && s.Seatbelts is { } belted)
        {
            State.CalmCruiseSeconds += gap;
            if (belted) State.CalmCruiseBeltsOnSeconds += gap;
        }
    }

    /// <summary>
    /// Closes a bank episode; the pax_bank event carries the peak bank and is written only if the
    /// episode was noted.
    /// </summary>
    private void EndSteepBank(long now)
    {
        if (State.SteepBankNoted)
            AddEvent(now, "pax_bank", State.SteepBankPeak.ToString("0.0", CultureInfo.InvariantCulture));
        State.SteepBankSince = null;
        State.SteepBankPeak = 0;
        State.SteepBankNoted = false;
    }

    /// <summary>
    /// Moves the phase state machine one sample forward; the airborne phases are delegated to
    /// Airborne, and final approach to Final.
    /// </summary>
    private void Advance(SimSample s, long now)
    {
        switch (State.Phase)
        {
            case FlightPhase.Preflight:
                // Lifting off straight from preflight goes to Climb without TakeOff, so no takeoff
                // event is added and TookOff stays false.
                if (!s.OnGround) State.Phase = FlightPhase.Climb;
                else if (s.GroundSpeedKt > 3)
                {
                    State.Phase = FlightPhase.TaxiOut;
                    AddEvent(now, "off_block");
                }
                break;

            case FlightPhase.TaxiOut:
                if (!s.OnGround) TakeOff(now);
                else if (s.IasKt > 40) State.Phase = FlightPhase.Takeoff;
                break;

            case FlightPhase.Takeoff:
                if (!s.OnGround) TakeOff(now);
                else if (s.IasKt < 30) State.Phase = FlightPhase.TaxiOut;
                break;

            case FlightPhase.Climb:
            case FlightPhase.Cruise:
            case FlightPhase.Descent:
            case FlightPhase.Approach:
            case FlightPhase.GoAround:
                if (s.OnGround) Land(s, now);
                else Airborne(s, now);
                break;

            case FlightPhase.Landing:
                // OnFinal marks a Landing phase that is still airborne on short final.
                if (State.OnFinal)
                {
                    if (s.OnGround) { State.OnFinal = false; Land(s, now); }
                    else Final(s, now);
                    break;
                }
                if (!s.OnGround)
                {
                    // Leaving the ground within 20 seconds of touchdown counts as a bounce and
                    // keeps the Landing phase.
                    if (State.LastGroundContactAt is { } touched && now - touched <= BounceSeconds)
                    {
                        State.LeftGroundOnLanding = true;
                        break;
                    }
                    // Up for good: back to approach when still close enough,
                    // otherwise climbing out.
                    State.LeftGroundOnLanding = false;
                    Enter(WithinApproach(s, ApproachLeftNm, ApproachLeftFeet)
                        ? FlightPhase.Approach : FlightPhase.Climb, s.AltFt, now);
                    break;
                }
                if (State.LeftGroundOnLanding)
                {
                    State.LeftGroundOnLanding = false;
                    AddEvent(now, "bounce");
                }
                if (s.GroundSpeedKt < 40) State.Phase = FlightPhase.TaxiIn;
                break;

            case FlightPhase.TaxiIn:
                if (!s.OnGround) { State.Phase = FlightPhase.Climb; break; } // taxied at destination, then flew on
                // Example: stopped with engines off from 1000 gives Parked at 1015, with the
                // on_block event stamped 1000, when the stop began.
                if (s.GroundSpeedKt < 1 && (s.ParkingBrake || !s.EngineRunning))
                {
                    State.ParkedSinceAt ??= now;
                    double hold = s.EngineRunning ? BrakeOnlyHoldSeconds : EnginesOffHoldSeconds;
                    if (now - State.ParkedSinceAt >= hold)
                    {
                        State.Phase = FlightPhase.Parked;
                        AddEvent(State.ParkedSinceAt ?? now, "on_block");
                        if (State.ComfortRead)
                            AddEvent(now, "pax_cruise", $"{(int)State.CalmCruiseBeltsOnSeconds} {(int)State.CalmCruiseSeconds}");
                    }
                }
                else State.ParkedSinceAt = null;
                break;
        }
    }

    private bool WithinApproach(SimSample s, double nm, double feet)
    {
        // Without a destination the aircraft is never within approach; height is measured above
        // the destination elevation.
        if (State.DestLat is not { } dlat || State.DestLon is not { } dlon) return false;
        if (s.AltFt - State.DestElevationFt > feet) return false;
        return NauticalMiles(s.Lat, s.Lon, dlat, dlon) <= nm;
    }

    public static double NauticalMiles(double lat1, double lon1, double lat2, double lon2)
    {
        // This is the haversine formula with twice Earth's radius in nautical miles. Min(1) keeps
        // rounding from pushing Asin's argument past 1.
        const double twiceRadius = 6880.13, d = Math.PI / 180;
        double dlat = (lat2 - lat1) * d, dlon = (lon2 - lon1) * d;
        double a = Math.Pow(Math.Sin(dlat / 2), 2)
                 + Math.Cos(lat1 * d) * Math.Cos(lat2 * d) * Math.Pow(Math.Sin(dlon / 2), 2);
        // twiceRadius times asin of the root gives the great-circle distance in nautical miles.
        return twiceRadius * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    /// <summary>
    /// TurnAlt is the turn mark: the highest altitude in Climb and GoAround, the lowest in Approach
    /// and Descent, and the entry altitude in Cruise. Reversals are measured from it.
    /// </summary>
    private void Airborne(SimSample s, long now)
    {
        double alt = s.AltFt;
        double mark = State.TurnAlt ?? alt;
        if (State.LevelAlt is not { } level || Math.Abs(alt - level) > LevelBandFeet || State.LevelSinceAt == null)
        {
            State.LevelAlt = alt;
            State.LevelSinceAt = now;
        }
        bool stayed = now - State.LevelSinceAt >= LevelSeconds;

        var phase = State.Phase;
        switch (phase)
        {
            // Example: a climb peaking at 12000 marks 12000, and sinking to 11000 enters Descent;
            // holding within 300 ft for 300 seconds enters Cruise.
            case FlightPhase.Climb:
                mark = Math.Max(mark, alt);
                if (alt <= mark - ReversalFeet) Enter(FlightPhase.Descent, alt, now);
                else if (stayed) Enter(FlightPhase.Cruise, alt, now);
                break;

            case FlightPhase.Cruise:
                if (alt >= mark + ReversalFeet) Enter(FlightPhase.Climb, alt, now);
                else if (alt <= mark - ReversalFeet) Enter(FlightPhase.Descent, alt, now);
                break;

            case FlightPhase.Approach:
                mark = Math.Min(mark, alt);
                if (alt >= mark + GoAroundFeet) Enter(FlightPhase.GoAround, alt, now);
                else if (!WithinApproach(s, ApproachLeftNm, ApproachLeftFeet))
                    Enter(FlightPhase.Descent, alt, now);
                else if (OnShortFinal(s)) EnterFinal(alt, now);
                break;

            case FlightPhase.GoAround:
                mark = Math.Max(mark, alt);
                if (!WithinApproach(s, ApproachLeftNm, ApproachLeftFeet))
                    Enter(FlightPhase.Climb, alt, now);
                else if (alt <= mark - GoAroundFeet)
                    Enter(FlightPhase.Approach, alt, now);
                break;

            case FlightPhase.Descent:
                mark = Math.Min(mark, alt);
                if (OnShortFinal(s)) EnterFinal(alt, now);
                else if (WithinApproach(s, ApproachWithinNm, ApproachBelowFeet))
                    Enter(FlightPhase.Approach, alt, now);
                else if (alt >= mark + ReversalFeet) Enter(FlightPhase.Climb, alt, now);
                else if (stayed && alt >= LowestCruiseAfterDescentFeet) Enter(FlightPhase.Cruise, alt, now);
                break;
        }
        // The mark is saved only when the phase is unchanged, because Enter has already set it to
        // the current altitude.
        if (State.Phase == phase) State.TurnAlt = mark;
    }

    private bool OnShortFinal(SimSample s) =>
        s.VerticalFpm < FinalDescendingFpm
        && WithinApproach(s, FinalWithinNm, FinalBelowFeet);

    private void EnterFinal(double alt, long now)
    {
        Enter(FlightPhase.Landing, alt, now);
        State.OnFinal = true;
    }

    private void Final(SimSample s, long now)
    {
        double alt = s.AltFt;
        // On final the mark tracks the lowest altitude; climbing 500 ft above it is a go-around.
        double mark = Math.Min(State.TurnAlt ?? alt, alt);
        if (alt >= mark + GoAroundFeet)
        {
            State.OnFinal = false;
            Enter(FlightPhase.GoAround, alt, now);
        }
        else if (!WithinApproach(s, FinalLeftNm, FinalLeftFeet))
        {
            State.OnFinal = false;
            Enter(FlightPhase.Approach, alt, now);
        }
        else State.TurnAlt = mark;

    }

    /// <summary>
    /// Every phase entry restarts both the turn mark and the level timer at the current altitude.
    /// </summary>
    private void Enter(FlightPhase phase, double alt, long now)
    {
        State.Phase = phase;
        State.TurnAlt = alt;
        State.LevelAlt = alt;
        State.LevelSinceAt = now;
    }

    /// <summary>
    /// Only the first takeoff of a flight adds an event; later lift-offs just return to Climb.
    /// </summary>
    private void TakeOff(long now)
    {
        State.Phase = FlightPhase.Climb;
        if (!State.TookOff)
        {
            State.TookOff = true;
            AddEvent(now, "takeoff");
        }
    }

    private void Land(SimSample s, long now)
    {
        // Land clears the turn mark and level reference, so Airborne starts them fresh if the
        // aircraft climbs away.
        State.Phase = FlightPhase.Landing;
        State.TurnAlt = null;
        State.LevelAlt = null;
        // The touchdown rate the sim reports when it changed since the last
        // airborne sample, otherwise the last airborne vertical speed.
        bool touched = State.LastGroundContactAt is { } last && now - last <= BounceSeconds;
        State.LastGroundContactAt = now;
        // A second contact within 20 seconds is a bounce and keeps the first landing's rate.
        if (touched)
        {
            AddEvent(now, "bounce");
            return;
        }
        double down = Math.Abs(s.TouchdownFpm);
        // A sim touchdown rate unchanged since the last airborne sample is not taken as this
        // touchdown's.
        bool seen = down > 0 && Math.Abs(s.TouchdownFpm - State.TouchdownBefore) > 0.010;
        // Example: a reported -180 against -220 before gives 180; if it is unchanged, a last
        // airborne vertical speed of -250 gives 250.
        State.LandingFpm = (int)Math.Round(seen ? down : Math.Abs(State.LastAirborneVs));
        AddEvent(now, "landing", State.LandingFpm.Value.ToString());

        // Four fields: IAS, groundspeed, bank angle and pitch angle at touchdown.
        AddEvent(now, "touchdown", TouchdownValue(s));
    }

    private string TouchdownValue(SimSample s)
    {
        // Like the touchdown rate, a sim bank or pitch counts only if it changed since the last
        // airborne sample; otherwise the last airborne value is used.
        double? Changed(double? value, double? before) =>
            value is { } v && before is { } b && Math.Abs(v - b) > 0.001 ? v : null;

        double? bank = Changed(s.TouchdownBankDeg, State.TouchdownBankBefore) ?? State.LastAirborneBank;
        double? pitch = Changed(s.TouchdownPitchDeg, State.TouchdownPitchBefore) ?? State.LastAirbornePitch;

        // Bank is written unsigned, pitch with its sign flipped.
        return string.Join(' ',
            (int)State.LastAirborneIas,
            (int)State.LastAirborneGs,
            Number(bank is { } d ? Math.Abs(d) : null),
            Number(pitch is { } p ? -p : null));

        // A missing value is written as "-", keeping four space-separated fields.
        static string Number(double? value) => value is { } v ? v.ToString("0.0", CultureInfo.InvariantCulture) : "-";
    }

    /// <summary>
    /// Events from outside share the recorder's sequence numbering.
    /// </summary>
    public void Note(long now, string kind, string value) => AddEvent(now, kind, value);

    /// <summary>Fires once per event added.</summary>
    public event Action<EventRecord>? Noted;

    private void AddEvent(long now, string kind, string value = "")
    {
        // Sequence numbers come from the state, so numbering continues across recorders that
        // resume a saved state; Noted handlers run at once, after the event is added.
        var record = new EventRecord(State.NextEventSeq++, now, kind, value);
        Events.Add(record);
        Noted?.Invoke(record);
    }
}
