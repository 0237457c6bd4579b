namespace TorviRa.Core;

/// <summary>One flight in a dispatch report.</summary>
public sealed record ReportRow(string Flight, string From, string To, string Status, string? Reply);

/// <summary>The "Do it" read-out for one booking.</summary>
public sealed record DispatchInfo(
    string At,
    BookingInfo Booking,
    List<AircraftChoice> Here,
    List<AircraftChoice> Elsewhere,
    DateTimeOffset? NextJump,
    int JumpHours,
    List<LengthChoice> Lengths,
    List<ReportRow> Reports,
    List<FerryChoice>? Ferries = null);

/// <summary>One route leg for a booking at a place.</summary>
public sealed record LegRow(string To, string Name, int DistanceNm, int Minutes, string Kind,
    int? RouteId);

/// <summary>What this airframe can reach, and how (a leg list is the route).</summary>
public sealed record LegList(int ReachNm, int MinRunwayFt, List<LegRow> Legs);

/// <summary>A name the tracker used before (to reclaim a fresh install's callsign).</summary>
public sealed record NameChoice(string Key, string Label);

/// <summary>
/// One registered device. CreatedAt is a DateTimeOffset, so comparing or sorting rows compares the
/// actual instants, even when rows were stamped with different UTC offsets.
/// </summary>
public sealed record DeviceRow(int Id, string Name, DateTimeOffset CreatedAt);
