using System.Collections.Generic;

namespace TorviRa.Core;

/// <summary>The flight grade — an overall score, a letter band and its part scores.</summary>
public sealed record FlightGrade(
    int Score,
    string Letter,
    int? LandingScore,
    int? ProcedureScore,
    int? AirmanshipScore = null,
    int? PunctualityScore = null,
    int? PassengerScore = null);

/// <summary>
/// One factor the passenger grade docked a flight for.
/// </summary>
public sealed record PassengerFactor(string Label, string Detail, int Lost);

/// <summary>
/// The passengers' score for one leg, with the factors that cost it points.
/// </summary>
public sealed record PassengerResult(
    int Score,
    List<PassengerFactor> Factors);

/// <summary>One part of a campaign rating breakdown.</summary>
public sealed record RatingPart(string Key, string Label, string Letter, int Score, int Flights);
