namespace TorviRa.Core;

/// <summary>The cabin the site sets for a booking: its classes of seats and the size of the crew.</summary>
public sealed record CabinInfo(List<CabinClassInfo> Classes, int Crew);

/// <summary>One class of seats as the site sends it.</summary>
public sealed record CabinClassInfo(string Code, string Name, int Seats);

/// <summary>A booked flight with its route, timing and dispatch details.</summary>
public sealed record BookingInfo(
    int Id,
    string Flight,
    string From,
    string FromName,
    string To,
    string ToName,
    string Aircraft,
    string Type,
    string TypeName,
    int DistanceNm,
    int Estimate,
    string Status,
    int? FlightId,
    int NextSeq,
    string SimbriefUrl,
    PlanInfo? Plan = null,
    int ExpiresInMinutes = 0,
    string Kind = "normal",
    string Limits = "",
    double? ToLat = null,
    double? ToLon = null,
    int ToElevationFt = 0,
    string DepartsUtc = "",
    string ArrivesUtc = "",
    string Alternate = "",
    string DivertedFrom = "",
    string DivertReason = "",
    List<DivertReasonChoice>? DivertReasons = null,
    CabinInfo? Cabin = null,
    bool SharedCockpit = false,
    string AirlineName = "",
    string RadioName = "",
    string Network = "offline",
    int? PassengersPlanned = null)
{
    /// <summary>True when this booking is a free flight.</summary>
    public bool IsFree => Kind == "free";

    /// <summary>True when this free flight is flown on a network other than offline.</summary>
    public bool OnNetwork => IsFree && Network is not ("" or "offline");
}
