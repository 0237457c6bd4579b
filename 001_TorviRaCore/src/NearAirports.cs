using System.Collections.Generic;
using TorviRa.Core.Atc;

namespace TorviRa.Core;

// Result of the near-airports finder.
public sealed record NearAirports(List<NearAirport> Airports);

// One checklist section: a title plus its items.
public sealed record ChecklistSection(string Title, List<string> Items);

// One checklist type: its code, its name and its sections.
public sealed record ChecklistType(string Code, string Name, List<ChecklistSection> Sections);

/// <summary>
/// Wraps every known checklist type, each holding its own code, name and titled sections.
/// </summary>
public sealed record ChecklistList(List<ChecklistType> Types);
