using System.Collections.Generic;
namespace TorviRa.Core;

// Domain records for the interactive flows (join, immediate departure, IFR
// pop-out).
// `?` on a string means the API may omit/null it; consumers fall back per field.

/// <summary>One hub entry in the join <c>form</c> response.</summary>
public sealed record HubChoice(int Id, string Ident, string Name);

/// <summary>Normalized join <c>form</c> result.</summary>
public sealed record JoinInfo(
    List<HubChoice> Hubs,
    string? FirstRank,   // e.g. "Cadet" / "First Officer" / "Captain"
    bool Locked);

/// <summary>Normalized join submit result.</summary>
public sealed record JoinResult(int Id, string Callsign);

/// <summary>One aircraft offered by the immediate-departure / legacy-ferry form.</summary>
public sealed record AircraftChoice(
    int Id,
    string Registration,
    string Type,
    string TypeName,
    string At,          // hub ICAO
    bool IsCheck = false);

/// <summary>Unified ferry picker model, shared by immediate departure and popout ferries.</summary>
public sealed record FerryChoice(
    int Id,
    string Registration,
    string Type,
    string TypeName,
    string At,          // current (source) hub ICAO
    bool Here,          // already parked at the hub you're joining at
    string To,          // destination hub ICAO (hub code for ferries, same as At when Here)
    string ToName,      // gate / airport name for To, when known
    int DistanceNm,
    int Minutes,        // 0 when not computed (non-ferry rows)
    string? Hub);       // hub you're currently at (popout scope)

/// <summary>"Max Length" choice from a schedule form.</summary>
public sealed record LengthChoice(string Key, string Label);
