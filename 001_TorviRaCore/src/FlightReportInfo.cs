/*
 * Immutable records holding one flight's report: landing readings, scored procedure checks, and
 * optional grade, passenger, fuel, happening and handling sections.
 */
using System.Collections.Generic;

namespace TorviRa.Core
{
    public sealed record PilotRating(string Letter, int Score, int Flights);

    /// <summary>
    /// Each reading is nullable so a landing can lack it, but Bounces always has a value.
    /// </summary>
    public sealed record LandingDetail(
        int? Fpm, int? Ias, int? Gs, double? Bank, double? Pitch, int Bounces);

    public sealed record ProcedureCheck(string Label, bool Ok);
    public sealed record ProcedureResult(int Score, List<ProcedureCheck> Checks);

    /// <summary>
    /// Optional sections default to null, so a report can be built from landing and procedures
    /// alone.
    /// </summary>
    public sealed record FlightReportInfo(
        LandingDetail Landing,
        ProcedureResult Procedures,
        FlightGrade? Grade = null,
        PassengerResult? Passengers = null,
        FuelCauseResult? FuelCause = null,
        List<HappeningRow>? Happenings = null,
        List<EventHandling>? Handling = null);

    public sealed record HappeningRow(string Area, string Stage, string Moment, string At);
}
