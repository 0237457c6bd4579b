/*
 * Holds a pilot's identifying fields and hours in an immutable record compared by value.
 */
namespace TorviRa.Core;

/// <summary>
/// Callers may omit Ratings, which then defaults to zero.
/// </summary>
public sealed record PilotInfo(int Id, string Callsign, string Name, string Rank, string At, double Hours, int Ratings = 0);
