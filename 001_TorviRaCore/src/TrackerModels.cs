namespace TorviRa.Core;

/// <summary>
/// What /api/me returns normalised. Pilot + Booking are the interesting bits.
/// </summary>
public sealed record MeInfo(
    PilotInfo    Pilot,
    BookingInfo? Booking,
    string       SiteUrl,
    int          Unread,
    CrewSeat?    Seat          = null,
    int          CrewWaiting   = 0,
    ScheduleNow? Schedule      = null,
    DiversionPending? Diversion = null,
    Progression? Progression   = null,
    double       FreeHours     = 0);

/// <summary>
/// Captain is a separate flag from the rank's Group.
/// </summary>
public sealed record RankOffer(int Id, string Name, int Group, bool Captain);

/// <summary>
/// Reached is stored as given and is not worked out from Hours here.
/// </summary>
public sealed record SeniorGoal(string Title, int Hours, string MeasuredBy, bool Reached);

/// <summary>
/// Offer and Senior may each be null, and each has its own declined flag, so a declined offer is
/// distinct from having none.
/// </summary>
public sealed record Progression(
    RankOffer? Offer, bool OfferDeclined, SeniorGoal? Senior, bool SeniorDeclined, bool IsSenior);

public sealed record FuelCauseChoice(string Key, string Label);

/// <summary>A reason the pilot can give for a diversion; Key is what DivertAsync sends.</summary>
public sealed record DivertReasonChoice(string Key, string Label);
