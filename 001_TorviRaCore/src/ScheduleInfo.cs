using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorviRa.Core;

/// <summary>
/// One row of the flight timeline.
/// </summary>
public sealed record ScheduleLegRow(
    int Seq,
    string Flight,
    string From,
    string To,
    int DistanceNm,
    string Departs,
    string Arrives,
    int GroundMinutes,
    string Status,
    int? DepartureMinutes,
    int? ArrivalMinutes,
    int LateMinutes,
    bool Interim = false,
    string? InterimUntil = null,
    string Kind = "normal",
    bool Excused = false,
    string? ReadyAt = null);

/// <summary>Everything needed to draw a schedule on its own.</summary>
public sealed record ScheduleDetails(
    int Id,
    string Status,
    string StatusText,
    string Aircraft,
    string Type,
    string Starts,
    string Ends,
    int OnTime,
    int Timed,
    List<ScheduleLegRow> Legs,
    string? CheckDue = null);

/// <summary>The schedule page: the current one, if there is one, and the ones before.</summary>
public sealed record ScheduleInfo(
    ScheduleDetails? Current,
    List<ScheduleDetails> History,
    string Busy,
    string At,
    List<CrewAircraft> Aircraft,
    int MaxDays,
    int LeadDays,
    int GraceHours,
    List<LengthChoice> Lengths);

/// <summary>One leg of a schedule draft.</summary>
public sealed class ScheduleDraftLeg
{
    /// <summary>
    /// Starts as an empty string rather than null, so a new leg has no destination but reading it
    /// never needs a null check.
    /// </summary>
    public string To { get; set; } = "";
    /// <summary>
    /// Stays null until set, which keeps "no route" apart from any number, zero included.
    /// </summary>
    public int? RouteId { get; set; }
    /// <summary>
    /// Null until set. Unlike GroundMinutes on a finished row, there is no default turn time here.
    /// </summary>
    public int? Turn { get; set; }
    /// <summary>
    /// A new leg starts out not interim.
    /// </summary>
    public bool Interim { get; set; }
}
