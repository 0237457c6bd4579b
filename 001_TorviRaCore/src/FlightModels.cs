namespace TorviRa.Core;

/// <summary>Result of finishing a flight.</summary>
public sealed record FinishResult(
    string Status, List<string> Problems, string Rank, CheckOutcome? Check = null,
    int? DepartureMinutes = null, int? ArrivalMinutes = null, int? RatingBefore = null,
    string? Arrived = null, int? Minutes = null, int? LandingFpm = null);

/// <summary>Logbook totals.</summary>
public sealed record Stats(int Pilots, int Aircraft, int Hubs, int Types, int Flights);

/// <summary>One rank.</summary>
public sealed record RankRow(string Name, int MinHours, List<string> Unlocks);

/// <summary>One hub.</summary>
public sealed record AirportRow(string Ident, string Name);

/// <summary>One aircraft type.</summary>
public sealed record TypeRow(string Code, string Name, int Group = 0);

/// <summary>Player name and totals plus the reference data for ranks, hubs and types.</summary>
public sealed record Overview(
    string Name, Stats Stats, List<RankRow> Ranks, List<AirportRow> Hubs, List<TypeRow> Types);
