/*
 * Value records for a co-pilot's profile and logged flights.
 */
namespace TorviRa.Core;

public sealed record CoPilotFlight(
    string FlownOn,
    string Flight,
    string From,
    string To,
    string Type,
    int Minutes);

/// <summary>
/// Flights stays a mutable List; record equality compares its reference, not its contents.
/// </summary>
public sealed record CoPilotProfile(
    int Id,
    string Callsign,
    string Name,
    string Rank,
    int? Group,
    string Grade,
    double? Hours,
    string At,
    List<CoPilotFlight> Flights);
