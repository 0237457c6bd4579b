/*
 * Declares positional records for fleet, route and pilot rows. Each list record wraps a List of
 * rows, and that List's contents stay changeable even though the record's property is init-only.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviRa.Core;

public sealed record FleetRow(string Registration, string Name, string Type, string TypeName,
    string Hub, string At, string Status, double Hours);
public sealed record FleetList(List<FleetRow> Fleet);
public sealed record RouteRow(string Flight, string From, string FromName, string To, string ToName, string Type);
public sealed record RouteList(List<RouteRow> Routes);
public sealed record PilotRow(int Id, string Callsign, string Name, string Rank, string Hub, double Hours);
public sealed record PilotList(List<PilotRow> Pilots);
/// <summary>
/// The rank threshold is a whole number of hours, while PilotRow.Hours is a double.
/// </summary>
public sealed record NextRank(string Name, int MinHours);
