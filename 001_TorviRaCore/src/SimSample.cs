/*
 * Holds one immutable snapshot of simulator aircraft state: position, speeds, attitude, switch and
 * light states, radio and transponder values, ground-service counters and engine flags. Each value
 * is set once through an init accessor. Changed snapshots are made with `with` expressions, which
 * run the private copy constructor below and then apply the new values.
 */
namespace TorviRa.Core;

public sealed record SimSample
{
    public DateTimeOffset At { get; init; }
    public double Lat { get; init; }
    public double Lon { get; init; }
    public double AltFt { get; init; }
    public double GroundSpeedKt { get; init; }
    public double IasKt { get; init; }
    public double Heading { get; init; }
    public double VerticalFpm { get; init; }
    public bool OnGround { get; init; }
    public double TouchdownFpm { get; init; }
    /// <summary>
    /// This initializer gives 1.0 when a sample is built without setting SimRate, rather than the
    /// numeric default of 0.
    /// </summary>
    public double SimRate { get; init; } = 1.0;
    public bool Slew { get; init; }
    public bool Paused { get; init; }
    public double FuelLb { get; init; }
    public bool Overspeed { get; init; }
    public bool Stall { get; init; }
    public bool ParkingBrake { get; init; }
    public bool EngineRunning { get; init; }
    public bool Crashed { get; init; }
    public int? GsxBoarding { get; init; }     // 0=None,1=Requested,2=Completed,3=Skipped
    public int? GsxDeboarding { get; init; }
    public int? GsxDeparture { get; init; }
    public double? BankDeg { get; init; }             // wings level = 0
    public double? PitchDeg { get; init; }            // level flight ~ +2..+4
    public double? TouchdownBankDeg { get; init; }    // DEGREE BANK snapshot at touchdown
    public double? TouchdownPitchDeg { get; init; }   // DEGREE PITCH snapshot at touchdown
    public bool? LandingLight { get; init; }
    public bool? BeaconLight { get; init; }
    public bool? StrobeLight { get; init; }
    public bool? NavLight { get; init; }
    public bool? TaxiLight { get; init; }
    public bool? Seatbelts { get; init; }        // CABIN SEATBELTS ALERT SWITCH
    /// <summary>
    /// Like the other nullable members, this stays null when a sample is built without it, so
    /// readers can tell an absent value from a real zero.
    /// </summary>
    public double? GForce { get; init; }
    public double? Com1Khz { get; init; }         // COM STANDBY FREQUENCY BCD16 ÷100
    public double? Com2Khz { get; init; }
    public int? Squawk { get; init; }            // TRANSPONDER CODE:1 BCD16
    public IReadOnlyList<bool>? EnginesBurning { get; init; }  // per-engine
    public bool? PmdgFmc { get; init; }          // PMDG FMC presence, null when unknown
    public int? PmdgFmcModel { get; init; }      // PMDG aircraft model as int, null when unknown
    public int? GsxPax { get; init; }        // GSX total pax count
    public int? GsxBoardedPax { get; init; } // GSX boarded pax count
    public int? GsxDeboardedPax { get; init; } // GSX deboarded pax count
    public bool? Autopilot { get; init; }

    /// <summary>
    /// Record `with` expressions call this constructor to clone a sample before applying their new
    /// init values. It assigns each property by hand, so a property added to the record but not
    /// listed here comes out at its default in every copy.
    /// </summary>
    private SimSample(SimSample original)
    {
        At = original.At;
        Lat = original.Lat;
        Lon = original.Lon;
        AltFt = original.AltFt;
        GroundSpeedKt = original.GroundSpeedKt;
        IasKt = original.IasKt;
        Heading = original.Heading;
        VerticalFpm = original.VerticalFpm;
        OnGround = original.OnGround;
        TouchdownFpm = original.TouchdownFpm;
        SimRate = original.SimRate;
        Slew = original.Slew;
        Paused = original.Paused;
        FuelLb = original.FuelLb;
        Overspeed = original.Overspeed;
        Stall = original.Stall;
        ParkingBrake = original.ParkingBrake;
        EngineRunning = original.EngineRunning;
        Crashed = original.Crashed;
        GsxBoarding = original.GsxBoarding;
        GsxDeboarding = original.GsxDeboarding;
        GsxDeparture = original.GsxDeparture;
        BankDeg = original.BankDeg;
        PitchDeg = original.PitchDeg;
        TouchdownBankDeg = original.TouchdownBankDeg;
        TouchdownPitchDeg = original.TouchdownPitchDeg;
        LandingLight = original.LandingLight;
        BeaconLight = original.BeaconLight;
        StrobeLight = original.StrobeLight;
        NavLight = original.NavLight;
        TaxiLight = original.TaxiLight;
        Seatbelts = original.Seatbelts;
        GForce = original.GForce;
        Com1Khz = original.Com1Khz;
        Com2Khz = original.Com2Khz;
        Squawk = original.Squawk;
        // This copies only the list reference, so a sample and any copy made from it share the
        // same list instance.
        EnginesBurning = original.EnginesBurning;
        PmdgFmc = original.PmdgFmc;
        PmdgFmcModel = original.PmdgFmcModel;
        GsxPax = original.GsxPax;
        GsxBoardedPax = original.GsxBoardedPax;
        GsxDeboardedPax = original.GsxDeboardedPax;
        Autopilot = original.Autopilot;
    }

    /// <summary>
    /// Declaring the copy constructor removes the implicit parameterless constructor. This one
    /// restores it so samples can still be built with object initializers.
    /// </summary>
    public SimSample()
    {
    }
}
