namespace TorviRa.Core.Atc;

/// <summary>
/// What an AtcController needs: the flight, the two airports and their weather, the route and the cruise altitude.
/// </summary>
public sealed record AtcSetup(string Flight, AirportInfo From, AirportInfo To, string? FromMetar, string? ToMetar, string? Route, int CruiseFt, int MinRunwayFt = 0, List<PlanStep>? Steps = null, string RadioName = "");
/// <summary>What a station says on the channel.</summary>
public sealed record AtcCall(Station Station, string Text, Instruction? Expect = null, string? Event = null);
/// <summary>Where a flight is in its exchange with the controllers.</summary>
public sealed class AtcState
{
    /// <summary>The station the flight just talked to: where "standby" comes back to.</summary>
    public Station Station
    {
        // Set to the station most recently talked to, so a "standby" answer comes back to the
        // right controller.
        get;
        set;
    }
    /// <summary>Which stage of the exchange it is in.</summary>
    public AtcStep Step
    {
        get;
        set;
    }
    /// <summary>The first altitude it is cleared to climb to after departure.</summary>
    public int InitialAltitude
    {
        get;
        set;
    }
    /// <summary>The instruction it was given and has yet to read back, if any.</summary>
    public Instruction? Pending
    {
        get;
        set;
    }
    /// <summary>When it told the controller it would stand by, in ticks.</summary>
    public long? StandbySince
    {
        // Null means the flight is not standing by; set together with StandbyAsked, so how long it
        // has waited can be worked out from this time.
        get;
        set;
    }
    /// <summary>Whether it has already asked the controller how long.</summary>
    public bool StandbyAsked
    {
        get;
        set;
    }
    /// <summary>Whether it has checked in on the next frequency.</summary>
    public bool CheckedIn
    {
        get;
        set;
    }
    /// <summary>When it was handed over, so the call can wait its turn.</summary>
    public long? HandedAt
    {
        // Null until a handover; the check-in on the new frequency waits until enough time has
        // passed since this.
        get;
        set;
    }
    /// <summary>When it checked in, in ticks; the read-back waits its turn.</summary>
    public long? CheckedInAt
    {
        // Null until the check-in has been made; the read-back after it is timed from here.
        get;
        set;
    }
    /// <summary>Whether it has asked the controller how it reads it.</summary>
    public bool HowDoYouReadAsked
    {
        get;
        set;
    }
    /// <summary>The altitude the controller cleared it to.</summary>
    public int ClearedAltitude
    {
        get;
        set;
    }
    /// <summary>Where it last read.</summary>
    public int LastAltitude
    {
        get;
        set;
    }
    /// <summary>"north", "east", "south" or "west": which way the nose faces.</summary>
    public string? PushFacing
    {
        get;
        set;
    }
    /// <summary>The index of the stand it is on, if known.</summary>
    public int? StandIndex
    {
        get;
        set;
    }
    /// <summary>Whether the clearance to descend was handed on.</summary>
    public bool DescentGiven
    {
        get;
        set;
    }
    /// <summary>Whether an approach has been cleared.</summary>
    public bool ApproachCleared
    {
        get;
        set;
    }
    /// <summary>Whether the landing clearance has been given.</summary>
    public bool LandingCleared
    {
        get;
        set;
    }
    /// <summary>When it was last heard from, in ticks: a pilot gone quiet too long is checked again.</summary>
    public long LastHeardAt
    {
        // Never null, unlike the other times: the gap from this to now decides when a quiet pilot
        // is called again.
        get;
        set;
    }
    /// <summary>Whether it has acknowledged a climb to a higher altitude and is still climbing to it.</summary>
    public bool ClimbingTo
    {
        get;
        set;
    }
    /// <summary>When it was first seen to be flying away from what the controller told it to, in ticks; null when it isn't.</summary>
    public long? BustSince
    {
        // Null while the flight keeps to its cleared altitude; it is set when it first strays, so
        // how long it has been off can be measured, and BustNoted stops the call being made again.
        get;
        set;
    }
    /// <summary>Whether that busted altitude has already been called to it once.</summary>
    public bool BustNoted
    {
        get;
        set;
    }
    /// <summary>Whether it is in an emergency.</summary>
    public bool Emergency
    {
        get;
        set;
    }
    /// <summary>The latitude it was last heard from.</summary>
    public double LastLat
    {
        get;
        set;
    }
    /// <summary>The longitude it was last heard from.</summary>
    public double LastLon
    {
        get;
        set;
    }
    /// <summary>Which stage of slowing down it has reached, 0 for none.</summary>
    public int SpeedStage
    {
        get;
        set;
    }
    /// <summary>What sort of procedure it is flying as cleared, 0 for none.</summary>
    public int ProcKind
    {
        // 0 means it is flying no cleared procedure, so ProcNext and ProcClosest mean nothing
        // then.
        get;
        set;
    }
    /// <summary>The point that SID or STAR is on now.</summary>
    public int ProcNext
    {
        get;
        set;
    }
    /// <summary>Whether it was cleared via a procedure.</summary>
    public bool Via
    {
        get;
        set;
    }
    /// <summary>Whether it has already read that back, so it isn't said twice.</summary>
    public bool ViaNoted
    {
        get;
        set;
    }
    /// <summary>Whether it has already read back the crossing restriction the controller gave it, so it is not repeated.</summary>
    public bool RestrictionNoted
    {
        get;
        set;
    }
    /// <summary>Whether it has asked for vectors.</summary>
    public bool VectorsWanted
    {
        get;
        set;
    }
    /// <summary>The leg of a string of vectors it is flying now.</summary>
    public VectorLeg VectorLeg
    {
        get;
        set;
    }
    /// <summary>The heading the controller last vectored it on.</summary>
    public int VectorHeading
    {
        get;
        set;
    }
    /// <summary>What it comes after, or empty.</summary>
    public string After
    {
        // Empty, never null, when it comes after nothing.
        get;
        set;
    } = "";

    /// <summary>How many attempts there have been, starting with the first.</summary>
    public int Attempt
    {
        // Counts from 1, not 0: the first attempt is already number one.
        get;
        set;
    } = 1;

    /// <summary>Which frequency it is on now.</summary>
    public string Frequency
    {
        get;
        set;
    }
    /// <summary>The frequency it was on before.</summary>
    public string OldFrequency
    {
        get;
        set;
    }
    /// <summary>The station it was talking to before.</summary>
    public Station OldStation
    {
        get;
        set;
    }
    /// <summary>Whether it has asked whether it should stay with the last one.</summary>
    public bool StillOnAsked
    {
        get;
        set;
    }
    /// <summary>The frequency tuned on COM1, in kHz, if known.</summary>
    public double? Com1Khz
    {
        get;
        set;
    }
    /// <summary>The frequency tuned on COM2, in kHz, if known.</summary>
    public double? Com2Khz
    {
        get;
        set;
    }
    /// <summary>The runway it is to land on.</summary>
    public string ArrivalRunway
    {
        get;
        // Empty until the arrival runway is set.
        set;
    } = "";

    /// <summary>The airport it is diverting to, if any.</summary>
    public AirportInfo? DivertTo
    {
        get;
        set;
    }
    /// <summary>The weather report for that airport.</summary>
    public string? DivertMetar
    {
        get;
        set;
    }
    /// <summary>Whether it is waiting for departure.</summary>
    public bool WaitingDeparture
    {
        get;
        set;
    }
    /// <summary>Whether it is holding.</summary>
    public bool Holding
    {
        get;
        set;
    }
    /// <summary>Whether its landing is being held.</summary>
    public bool LandingHeld
    {
        get;
        set;
    }
    /// <summary>The traffic it is avoiding.</summary>
    public int AvoidingFrom
    {
        get;
        set;
    }
    /// <summary>Whether it has already read back being spaced for a queue of arrivals, so it isn't said twice.</summary>
    public bool SpacingGiven
    {
        get;
        set;
    }
    /// <summary>The one ahead of it in the arrival sequence.</summary>
    public int SeqLeader
    {
        get;
        set;
    }
    /// <summary>The number it was given in that queue.</summary>
    public int SeqNumber
    {
        get;
        set;
    }
    /// <summary>The knots it has been told to fly; 0 none.</summary>
    public int SeqSpeed
    {
        // 0 means no assigned speed, not a speed of zero.
        get;
        set;
    }
    /// <summary>When it was told to orbit instead, in ticks; null if not.</summary>
    public long? SeqOrbitAt
    {
        // Null unless it has been told to orbit rather than be spaced by speed.
        get;
        set;
    }
    /// <summary>What it has been told about its place in the sequence.</summary>
    public int SeqTold
    {
        get;
        set;
    }
    /// <summary>When it started waiting, in ticks.</summary>
    public long? WaitingSince
    {
        get;
        set;
    }
    /// <summary>When it was last answered, in ticks.</summary>
    public long AnsweredAt
    {
        get;
        set;
    }
    /// <summary>Whether the runway is blocked.</summary>
    public bool RunwayBlocked
    {
        get;
        set;
    }
    /// <summary>Until when it stays quiet, in ticks.</summary>
    public long MutedUntil
    {
        get;
        set;
    }
    /// <summary>The traffic that has already been called to it.</summary>
    public List<int> TrafficCalled
    {
        get;
        // Holds the traffic already called, so the same traffic is not called to it twice.
        set;
    } = new List<int>();

    /// <summary>The heading it last read.</summary>
    public double? LastHeading
    {
        get;
        set;
    }
    /// <summary>The squawk code it was given.</summary>
    public string Squawk
    {
        get;
        set;
    } = "";

    /// <summary>The runway it is using.</summary>
    public string Runway
    {
        get;
        set;
    } = "";

    /// <summary>The closest it has come to the next point of its procedure.</summary>
    public double ProcClosest
    {
        get;
        set;
    } = double.MaxValue;

    /// <summary>What it has already been offered.</summary>
    public List<string> Offered
    {
        // Holds what it has already been offered, so the same offer is not made again.
        get;
        set;
    } = new List<string>();

    /// <summary>The first officer's state.</summary>
    public FoState Fo
    {
        // Each state holds its own first officer's state, made new with the state.
        get;
        set;
    } = new FoState();

}
