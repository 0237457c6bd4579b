namespace TorviRa.Core;

/// <summary>
/// Turns a flight's phase and remaining distance into its progress along the route, into words,
/// and into a message about the pilot's rating.
/// </summary>
public static class FlightProgress
{
    public const double TopAltitudeFt = 45000;
    public const double TopSpeedKt = 600;

    /// <summary>The phase's index into <see cref="Stages"/>, or -1 during preflight.</summary>
    public static int Stage(FlightPhase phase) => phase switch
    {
        FlightPhase.Preflight => -1,
        FlightPhase.TaxiOut => 0,
        FlightPhase.Takeoff => 1,
        FlightPhase.Climb => 2,
        FlightPhase.Cruise => 3,
        FlightPhase.Descent => 4,
        FlightPhase.Approach or FlightPhase.GoAround => 5,
        FlightPhase.Landing => 6,
        _ => 7,
    };

    /// <summary>
    /// Stage returns indices into this array, 0 to 7, with 7 for any phase it does not list.
    /// </summary>
    public static readonly string[] Stages = ["Taxi", "Take-off", "Climb", "Cruise", "Descent", "Approach", "Landing", "Taxi in"];

    /// <summary>How far a flight has come along its route, from 0 to 1; it never falls below the
    /// furthest point reached so far.</summary>
    public static double Fraction(FlightPhase phase, double remainingNm, double totalNm, double furthest = 0)
    {
        // Compares the enum's underlying values, so it depends on the declaration order of
        // FlightPhase.
        if (phase <= FlightPhase.Takeoff || totalNm <= 0) return 0;
        // Landing, TaxiIn and Parked always report 1.
        if (phase is >= FlightPhase.Landing and <= FlightPhase.Parked) return Math.Max(1, Math.Clamp(furthest, 0, 1));
        // Never below 'furthest'; with 30 of 120 nm left this gives 0.75, but 0.8 if 'furthest' is
        // 0.8.
        return Math.Max(Math.Clamp(1 - (remainingNm / totalNm), 0, 1), Math.Clamp(furthest, 0, 1));
    }

    /// <summary>The flight's phase in words.</summary>
    public static string Label(FlightPhase phase) => phase switch
    {
        FlightPhase.Preflight => "At the gate",
        FlightPhase.GoAround => "Going around",
        FlightPhase.Parked => "Parked",
        _ => Stages[Stage(phase)],
    };

    /// <summary>What a flight's end did to its pilot's record, or null when that rating hadn't been worked out yet.</summary>
    public static string? RatingChange(int? before, int? after) => after is null ? null
        : before is null ? $"{after}%, your first"
        : after != before ? $"{(after > before ? "Up" : "Down")} from {before}% to {after}%"
        : $"Still {after}%";
}
