/*
 * Holds mutable recorder state as settable properties with no logic of its own. Every value starts
 * at its type default, except HighestRate, which starts at 1.0, and the three collections, which
 * start empty while EnginesBurning starts null.
 */
namespace TorviRa.Core;

public sealed class RecorderState
{
    public FlightPhase Phase { get; set; }
    /// <summary>
    /// NextPointSeq and NextEventSeq start at 0 and are plain settable ints, so nothing in this
    /// class increments them or checks for overflow.
    /// </summary>
    public int NextPointSeq { get; set; }
    public int NextEventSeq { get; set; }
    public double ActiveSeconds { get; set; }
    /// <summary>
    /// The nullable fuel and time fields start null, so readers must handle an unset value
    /// separately from zero.
    /// </summary>
    public double? FuelStartLb { get; set; }
    public double? FuelLastLb { get; set; }
    public long? LastSampleAt { get; set; }
    public long? LastPointAt { get; set; }
    public long? LastGroundContactAt { get; set; }
    public long? ParkedSinceAt { get; set; }
    public bool TookOff { get; set; }
    public bool Slewing { get; set; }
    public bool Overspeeding { get; set; }
    public bool Stalling { get; set; }
    public bool Crashed { get; set; }
    public double LastAirborneVs { get; set; }
    public double TouchdownBefore { get; set; }
    public int? LandingFpm { get; set; }
    public double? TurnAlt { get; set; }
    public double? LevelAlt { get; set; }
    public long? LevelSinceAt { get; set; }
    public double? DestLat { get; set; }
    public double? DestLon { get; set; }
    public double DestElevationFt { get; set; }
    /// <summary>
    /// HighestRate starts at 1.0 rather than 0, unlike every other numeric property in this class.
    /// </summary>
    public double HighestRate { get; set; } = 1.0;
    public double LastAirborneIas { get; set; }
    public double LastAirborneGs { get; set; }
    public double? LastAirborneBank { get; set; }
    public double? LastAirbornePitch { get; set; }
    public double? TouchdownBankBefore { get; set; }
    public double? TouchdownPitchBefore { get; set; }
    public bool LeftGroundOnLanding { get; set; }
    public bool OnFinal { get; set; }
    public bool ProceduresRead { get; set; }
    public bool ComfortRead { get; set; }
    public long? SteepBankSince { get; set; }
    public double SteepBankPeak { get; set; }
    public bool SteepBankNoted { get; set; }
    public long? LastGForceEventAt { get; set; }
    public double? LastGForce { get; set; }
    public long? BeltsOffRoughSince { get; set; }
    public bool BeltsOffRoughNoted { get; set; }
    public double CalmCruiseSeconds { get; set; }
    public double CalmCruiseBeltsOnSeconds { get; set; }
    public bool Unattended { get; set; }
    public bool SquawkRead { get; set; }
    public int? LastSquawk { get; set; }
    /// <summary>
    /// EnginesBurning is the only collection left null until it is assigned; the collections below
    /// it start as empty instances.
    /// </summary>
    public List<bool>? EnginesBurning { get; set; }
    /// <summary>
    /// ProcedureSince is created with the default string comparer, so its keys match
    /// case-sensitively.
    /// </summary>
    public Dictionary<string, long> ProcedureSince { get; set; } = new();
    public List<string> ProcedureMissed { get; set; } = new();
    public List<long> BumpsAt { get; set; } = new();
}
