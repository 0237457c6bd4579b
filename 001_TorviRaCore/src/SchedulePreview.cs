/*
 * Value records holding a schedule preview: timed legs, problem and warning messages, totals and
 * draft input legs.
 */
namespace TorviRa.Core;

/// <summary>
/// Interim and CanInterim default to false when omitted.
/// </summary>
public sealed record SchedulePreviewLeg(int Seq, string From, string To, string? ToName, int? RouteId, int DistanceNm, int BlockMinutes, int Turn, int MinTurn, string Departs, string Arrives, bool Interim = false, bool CanInterim = false);

public sealed record SchedulePreview(List<SchedulePreviewLeg> Legs, List<string> Problems, List<string> Warnings, string Ends, double Hours, int DistanceNm, List<ScheduleDraftLeg> Input);
