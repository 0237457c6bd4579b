namespace TorviRa.Core;

/// <summary>
/// One row of the training logbook. <see cref="Id"/> identifies the entry.
/// </summary>
public sealed record LogbookRow(
    string FlownOn,
    string Flight,
    string From,
    string To,
    bool Diverted,
    string Type,
    int Minutes,
    int? LandingFpm,
    int Id = 0,
    int? DepartureMinutes = null,
    int? ArrivalMinutes = null,
    string? DivertReason = null,
    string? Grade = null,
    string? With = null);
