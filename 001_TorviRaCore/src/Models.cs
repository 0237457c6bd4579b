using System.Text.Json.Serialization;

namespace TorviRa.Core;

/// <summary>
/// Landing rate is nullable, so a check ride can carry no recorded value; Failures is a required
/// list, and Result may be null.
/// </summary>
public sealed record CheckRideRow(int Id, string FlownOn, string Type, int? LandingFpm, string Status, string? Result, List<string> Failures, string Reply);

/// <summary>
/// Parameters after Logbook default to null, so consumers must handle absent rated types, training,
/// ratings and free-flight data.
/// </summary>
public sealed record PilotRecord(int Id, string Callsign, string Name, bool Self, string Rank, string Hub, string At, double Hours, NextRank NextRank, List<TypeRow> Unlocked, List<LogbookRow> Logbook, List<TypeRow>? Rated = null, List<TrainingRow>? Training = null, List<CheckRideRow>? CheckRides = null, PilotRating? Rating = null, List<RatingPart>? Breakdown = null, List<MilestoneRow>? Milestones = null, List<FreeShared>? FreeLogbook = null, double? FreeHours = null);

public sealed record FreeShared(string Date, string Flight, string From, string To, string Type, int Minutes, int? LandingFpm);
