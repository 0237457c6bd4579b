using System.Text.Json.Serialization;

namespace TorviRa.Core;

/// <summary>
/// The "Settings" page's live data: the name shown and whether it is locked, the
/// choices offered for it, the selected hub and the hubs to pick from, the devices,
/// and the rating, copilot and realism options with their choices.
/// </summary>
public sealed record SettingsInfo(
    string NameShown, bool NameLocked, List<NameChoice> Choices, int HubId, List<HubChoice> Hubs, List<DeviceRow> Devices,
    bool FlightsHidden = false,
    string RatingShown = "private",
    List<NameChoice>? RatingChoices = null,
    bool CopilotRequests = true,
    List<string>? CopilotShows = null,
    List<NameChoice>? CopilotShowChoices = null,
    string RealismEvents = "all",
    List<NameChoice>? RealismChoices = null
);

/// <summary>
/// One flight currently in the air, as listed in the live flights table.
/// </summary>
public sealed record LiveFlight(
    int Id, string Flight, string Name, string From, string To, string Aircraft, int AltFt, int SpeedKt, string Phase,
    bool Free = false
);

/// <summary>
/// The live flights page's data: every flight in the air right now.
/// </summary>
public sealed record LiveMap(List<LiveFlight> Flights);

/// <summary>
/// One notification for this viewer, with its time and read state.
/// </summary>
public sealed record NotificationRow(int Id, string Title, string Body, DateTimeOffset At, bool Read);

/// <summary>
/// The "Notifications" page's live data.
/// </summary>
public sealed record NotificationList(List<NotificationRow> Notifications);
