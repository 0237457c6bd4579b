// The tracker site's stand-in: a pilot's schedule of legs, drafted, previewed, confirmed and cancelled.
using System.Globalization;
using System.Net;
using TorviRa.Core;

namespace TorviRa.Stubs;

internal sealed partial class Site
{
    // How long a schedule may run, how far ahead it may start, and how late a leg may be before
    // the schedule page warns that it ends.
    private const int ScheduleMaxDays = 7, ScheduleLeadDays = 14, ScheduleGraceHours = 3;
    // A duty of flights, the rest that ends one, and an interim maintenance stop, in minutes.
    private const int DutyMinutes = 12 * 60, RestMinutes = 10 * 60, InterimMinutes = 12 * 60;
    // The hours an interim maintenance stop gives the aircraft until its next check.
    private const int InterimHours = 500;
    private const string ScheduleTime = "yyyy-MM-dd HH:mm";

    private int _scheduleIds;

    internal sealed partial class Account
    {
        // The confirmed schedule being flown, and the ones that ended, oldest first.
        public ScheduleRun? Schedule;
        public readonly List<ScheduleRun> PastSchedules = [];
    }

    /// <summary>A confirmed schedule: one aircraft flying its legs at set times.</summary>
    internal sealed class ScheduleRun
    {
        public required int Id;
        public required Plane Plane;
        public required List<ScheduleLeg> Legs;
        // "active", then "completed", "cancelled" or "ended".
        public string Status = "active";
        public string StatusText = "Under way";
    }

    /// <summary>One leg of a confirmed schedule and, once booked, its booking.</summary>
    internal sealed class ScheduleLeg
    {
        public required int Seq, DistanceNm, Turn;
        public required int? RouteId;
        public required string Flight, From, To;
        public required DateTime Departs, Arrives;
        public bool Interim;
        public Booking? Booking;
        // "waiting", "open" while booked, "flown" or "unflown".
        public string Status = "waiting";
        // Minutes after the set times it left and arrived; negative is early.
        public int? DepartureMinutes, ArrivalMinutes;
    }

    internal sealed record ScheduleGenerateBody(int AircraftId, string Start, int Days, string? Length, bool Interim);

    internal sealed record ScheduleDraftBody(int AircraftId, string Start, List<ScheduleDraftLeg>? Legs);

    public void MapSchedule(RouteGroupBuilder api)
    {
        api.MapGet("/schedule", (HttpContext http) => ScheduleInfoOf(Who(http)));
        api.MapPost("/schedule/generate", (ScheduleGenerateBody body, HttpContext http) => ScheduleGenerate(Who(http), body));
        api.MapPost("/schedule/preview", (ScheduleDraftBody body, HttpContext http) => SchedulePreviewOf(Who(http), body));
        api.MapPost("/schedule", (ScheduleDraftBody body, HttpContext http) => ScheduleConfirm(Who(http), body));
        api.MapDelete("/schedule", (HttpContext http) => ScheduleCancel(Who(http)));
    }

    private static IResult NotJoined()
        => TrackerSite.Fail(HttpStatusCode.Forbidden, "not_joined", "Join the airline before planning a schedule.");

    /// <summary>The schedule page: the current schedule, the ones before, and what a new one may be.</summary>
    public IResult ScheduleInfoOf(Account a)
    {
        lock (_gate)
        {
            if (a.Pilot is not { } pilot) return NotJoined();
            SettleSchedule(a);
            // The schedule's own booking is shown as the schedule; any other one keeps the builder away.
            var busy = a.Booking is not { } b || a.Schedule != null ? null
                : b.IsFree ? "You're on a free flight. Finish it before you plan a schedule."
                : $"You're booked on {b.Flight}, {b.From} to {b.To}. Fly or cancel it before you plan a schedule.";
            return Results.Json(new ScheduleInfo(a.Schedule is { } s ? Details(s) : null,
                [.. Enumerable.Reverse(a.PastSchedules).Select(Details)], busy!, pilot.At,
                [.. ScheduleAircraft(a).Select(p => new CrewAircraft(p.Id, p.Registration, p.Type))],
                ScheduleMaxDays, ScheduleLeadDays, ScheduleGraceHours, [.. Bands.Select(l => new LengthChoice(l.Key, l.Label))]));
        }
    }

    /// <summary>A draft of out-and-back legs from where the aircraft stands, filling the days asked.</summary>
    public IResult ScheduleGenerate(Account a, ScheduleGenerateBody body)
    {
        lock (_gate)
        {
            if (a.Pilot == null) return NotJoined();
            if (_fleet.FirstOrDefault(p => p.Id == body.AircraftId) is not { } plane) return UnknownAircraft();
            if (NotFree(a, plane) is { } taken) return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", taken);
            if (!TryStart(body.Start, out var start)) return BadStart();
            if (body.Days < 1 || body.Days > ScheduleMaxDays)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid",
                    $"A schedule runs from 1 to {ScheduleMaxDays} days.", new() { ["days"] = $"Give from 1 to {ScheduleMaxDays} days." });
            var length = body.Length ?? "any";
            var band = Bands.FirstOrDefault(l => l.Key == length);
            if (band == null && length != "any")
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", "Choose one of the lengths offered.",
                    new() { ["length"] = "Choose one of the lengths offered." });

            var type = Types[plane.Type];
            var home = plane.At;
            bool InBand(string from, string to) => band == null || DistanceNm(from, to) is var nm && nm >= band.MinNm && nm < band.MaxNm;
            // Airports it can fly to and back from in the band, nearest first, taken in turn.
            var outs = _airports.Keys.Where(i => i != home && Reaches(type, home, i) && Reaches(type, i, home)
                && InBand(home, i) && InBand(i, home)).OrderBy(i => DistanceNm(home, i)).ToList();
            var drafts = new List<ScheduleDraftLeg>();
            var (clock, dutyStart, hoursLeft) = (start, (DateTime?)null, plane.MaintenanceHours - plane.Hours);
            var until = start.AddDays(body.Days);
            for (var trip = 0; outs.Count > 0; trip++)
            {
                // The first destination in turn whose trip out and back still fits.
                var fitted = Enumerable.Range(0, outs.Count)
                    .Select(k => TryTrip(outs[(trip + k) % outs.Count]))
                    .FirstOrDefault(t => t.Legs != null && t.Back <= until);
                if (fitted.Legs == null) break;
                drafts.AddRange(fitted.Legs);
                (clock, dutyStart, hoursLeft) = (fitted.Back, fitted.Duty, fitted.Left);
            }
            if (outs.Count == 0)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "no_legs",
                    $"{plane.Registration} can't fly out of {home} and back" + (band == null ? "" : " at that length") + ". Try another length.");
            if (drafts.Count == 0)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "no_legs", TryTrip(outs[0]).Legs == null
                    ? $"{plane.Registration} is too near its maintenance check to fly out of {home} and back. Choose another aircraft."
                    : $"No trip out of {home} and back fits in {body.Days.ToString(CultureInfo.InvariantCulture)} day(s). Try more days or another length.");
            return Results.Json(SchedulePreviewFor(a, plane, start, drafts));

            // A trip out to an airport and back home after the last: the legs, the time home, the
            // duty's start and the hours left to the check; no legs when the check comes first.
            (List<ScheduleDraftLeg>? Legs, DateTime Back, DateTime? Duty, double Left) TryTrip(string to)
            {
                var (time, duty, left) = (clock, dutyStart, hoursLeft);
                var legs = new List<ScheduleDraftLeg>();
                foreach (var (from, dest) in new[] { (home, to), (to, home) })
                {
                    var nm = DistanceNm(from, dest);
                    var block = BlockMinutes(nm, type.Code);
                    var leg = new ScheduleDraftLeg { To = dest, RouteId = RouteBetween(from, dest)?.Id };
                    if (drafts.Count + legs.Count > 0)
                    {
                        // Short of hours, the aircraft stops for interim maintenance at a hub, if asked.
                        leg.Interim = left < block / 60.0 && body.Interim && IsHub(from);
                        if (leg.Interim) left = InterimHours;
                        var turn = MinTurn(type, nm, leg.Interim);
                        // A leg that would run the duty over its hours comes after a rest.
                        if (duty is { } began && (time.AddMinutes(turn + block) - began).TotalMinutes > DutyMinutes && turn < RestMinutes)
                            leg.Turn = turn = RestMinutes;
                        time = time.AddMinutes(turn);
                        if (turn >= RestMinutes) duty = null;
                    }
                    if (left < block / 60.0) return (null, time, duty, left);
                    duty ??= time;
                    time = time.AddMinutes(block);
                    left -= block / 60.0;
                    legs.Add(leg);
                }
                return (legs, time, duty, left);
            }
        }
    }

    /// <summary>A draft worked out: each leg's distance and times, with what is wrong with it.</summary>
    public IResult SchedulePreviewOf(Account a, ScheduleDraftBody body)
    {
        lock (_gate)
        {
            if (a.Pilot == null) return NotJoined();
            if (_fleet.FirstOrDefault(p => p.Id == body.AircraftId) is not { } plane) return UnknownAircraft();
            if (!TryStart(body.Start, out var start)) return BadStart();
            return Results.Json(SchedulePreviewFor(a, plane, start, body.Legs ?? []));
        }
    }

    /// <summary>Books a draft with no problems as the pilot's schedule, and its first leg.</summary>
    public IResult ScheduleConfirm(Account a, ScheduleDraftBody body)
    {
        lock (_gate)
        {
            if (a.Pilot == null) return NotJoined();
            SettleSchedule(a);
            if (a.Schedule != null)
                return TrackerSite.Fail(HttpStatusCode.Conflict, "schedule_open", "You already have a schedule. Cancel it before you confirm another.");
            if (a.Booking is { } open)
                return TrackerSite.Fail(HttpStatusCode.Conflict, "booking_open",
                    $"You're booked on {open.Flight}, {open.From} to {open.To}. Fly or cancel it before you confirm a schedule.");
            if (_fleet.FirstOrDefault(p => p.Id == body.AircraftId) is not { } plane) return UnknownAircraft();
            if (!TryStart(body.Start, out var start)) return BadStart();
            var drafts = body.Legs ?? [];
            if (drafts.Count == 0)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", "Add at least one leg to the schedule.");
            var preview = SchedulePreviewFor(a, plane, start, drafts);
            if (preview.Problems.Count > 0)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", string.Join(" ", preview.Problems));

            var legs = preview.Legs.Select(l => new ScheduleLeg
            {
                Seq = l.Seq, From = l.From, To = l.To, DistanceNm = l.DistanceNm, Turn = l.Turn, RouteId = l.RouteId,
                Flight = l.RouteId is { } id ? _routes.Single(r => r.Id == id).Flight : a.Pilot.Callsign,
                Departs = ParseTime(l.Departs), Arrives = ParseTime(l.Arrives), Interim = l.Interim,
            }).ToList();
            a.Schedule = new ScheduleRun { Id = ++_scheduleIds, Plane = plane, Legs = legs };
            BookLeg(a, a.Schedule, legs[0]);
            return Results.NoContent();
        }
    }

    /// <summary>Cancels the schedule's unflown legs and its booking, freeing the aircraft.</summary>
    public IResult ScheduleCancel(Account a)
    {
        lock (_gate)
        {
            if (a.Pilot == null) return NotJoined();
            SettleSchedule(a);
            if (a.Schedule is not { } s)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "You have no schedule to cancel.");
            if (a.Booking is { FlightId: not null } flying && s.Legs.Any(l => l.Booking == flying))
                return TrackerSite.Fail(HttpStatusCode.Conflict, "flying",
                    $"You're flying {flying.Flight}. Finish or abandon it before you cancel the schedule.");
            if (a.Booking != null && s.Legs.Any(l => l.Booking == a.Booking)) a.Booking = null;
            s.Plane.Status = "available";
            var flown = s.Legs.Count(l => l.Status == "flown");
            EndSchedule(a, s, "cancelled",
                $"Cancelled after {flown.ToString(CultureInfo.InvariantCulture)} of {s.Legs.Count.ToString(CultureInfo.InvariantCulture)} legs");
            return Results.NoContent();
        }
    }

    /// <summary>The schedule's current leg as api/me shows it; null without a schedule.</summary>
    private ScheduleNow? ScheduleNow(Account a)
    {
        SettleSchedule(a);
        if (a.Schedule is not { } s || s.Legs.FirstOrDefault(l => l.Status == "open") is not { } leg) return null;
        return new TorviRa.Core.ScheduleNow(leg.Seq, s.Legs.Count, leg.Flight, leg.From, leg.To, Format(leg.Departs),
            LateBy(leg), CheckDueOf(s), InterimUntil(s, leg));
    }

    /// <summary>After an airline flight's finish (the booking already cleared), the schedule moves to its next leg.</summary>
    private void ScheduleFlown(Account a, Flight flight, string arrived)
    {
        if (a.Schedule is not { } s || s.Legs.FirstOrDefault(l => l.Booking == flight.Booking) is not { } leg) return;
        leg.Status = "flown";
        // Off blocks at the first point, on blocks at the last, against the leg's set times.
        if (flight.Points.Count > 0)
        {
            leg.DepartureMinutes = MinutesAfter(flight.Points.Values.First().At, leg.Departs);
            leg.ArrivalMinutes = MinutesAfter(flight.Points.Values.Last().At, leg.Arrives);
            flight.Result = flight.Result! with
            {
                DepartureMinutes = flight.Result.DepartureMinutes ?? leg.DepartureMinutes,
                ArrivalMinutes = flight.Result.ArrivalMinutes ?? leg.ArrivalMinutes,
            };
            if (flight.Log is { } log)
                flight.Log = log with
                {
                    DepartureMinutes = log.DepartureMinutes ?? leg.DepartureMinutes,
                    ArrivalMinutes = log.ArrivalMinutes ?? leg.ArrivalMinutes,
                };
        }
        var legs = s.Legs.Count.ToString(CultureInfo.InvariantCulture);
        if (s.Legs.FirstOrDefault(l => l.Seq == leg.Seq + 1) is not { } next)
            EndSchedule(a, s, "completed", $"Flown to the end, all {legs} legs");
        // The next leg leaves from where this one was due; anything else booked after the flight
        // (a recovery after a diversion) comes first.
        else if (arrived != leg.To || a.Booking != null)
            EndSchedule(a, s, "ended", $"Ended when leg {leg.Seq.ToString(CultureInfo.InvariantCulture)} of {legs} didn't reach {leg.To}");
        else
            BookLeg(a, s, next);
    }

    // Books a leg of the schedule in its aircraft, with its set times; an interim stop before it
    // gives the aircraft its hours again.
    private void BookLeg(Account a, ScheduleRun s, ScheduleLeg leg)
    {
        if (leg.Interim) s.Plane.MaintenanceHours = (int)Math.Ceiling(s.Plane.Hours) + InterimHours;
        var booking = NewBooking(a, s.Plane, leg.To, leg.RouteId is { } id ? _routes.Single(r => r.Id == id) : null);
        booking.DepartsUtc = Format(leg.Departs);
        booking.ArrivesUtc = Format(leg.Arrives);
        a.Booking = leg.Booking = booking;
        leg.Status = "open";
    }

    // Moves the schedule into the history; legs not flown stay so.
    private static void EndSchedule(Account a, ScheduleRun s, string status, string text)
    {
        foreach (var leg in s.Legs.Where(l => l.Status is "waiting" or "open")) leg.Status = "unflown";
        (s.Status, s.StatusText) = (status, text);
        a.PastSchedules.Add(s);
        a.Schedule = null;
    }

    // A schedule whose open leg's booking was cancelled elsewhere (in dispatch) has ended.
    private static void SettleSchedule(Account a)
    {
        if (a.Schedule is { } s && s.Legs.FirstOrDefault(l => l.Status == "open") is { } leg && a.Booking != leg.Booking)
            EndSchedule(a, s, "ended", $"Ended when leg {leg.Seq.ToString(CultureInfo.InvariantCulture)}'s booking was cancelled");
    }

    // The aircraft a schedule may be flown in: free, where the pilot is, of a type the rank
    // unlocks and the pilot is rated on; one due its maintenance check is ferried to a hub for it first.
    private List<Plane> ScheduleAircraft(Account a) => [.. _fleet.Where(p => NotFree(a, p) == null)];

    // Why the pilot can't fly a schedule in the aircraft; null when they can.
    private static string? NotFree(Account a, Plane plane)
    {
        var pilot = a.Pilot!;
        if (!Unlocked(pilot).Contains(plane.Type))
            return $"Your rank doesn't fly the {Types[plane.Type].Name} yet.";
        if (!Rated(a, plane.Type)) return $"Fly your check ride on the {Types[plane.Type].Name} before a schedule in one.";
        if (plane.At != pilot.At) return $"{plane.Registration} is at {plane.At}, not at {pilot.At} where you are.";
        if (plane.Status != "available") return $"{plane.Registration} is taken by another booking.";
        return plane.Hours >= plane.MaintenanceHours
            ? $"{plane.Registration} is due its maintenance check, so it is ferried to a hub for it first." : null;
    }

    /// <summary>
    /// The draft worked out leg by leg from where the aircraft stands: times from the start, each
    /// turn (the least it may be when not given), and the problems that keep it from being booked.
    /// </summary>
    private SchedulePreview SchedulePreviewFor(Account a, Plane plane, DateTime start, List<ScheduleDraftLeg> drafts)
    {
        var type = Types[plane.Type];
        var (problems, warnings, legs) = (new List<string>(), new List<string>(), new List<SchedulePreviewLeg>());
        var now = DateTime.UtcNow;
        if (NotFree(a, plane) is { } taken) problems.Add(taken);
        if (start < now) problems.Add($"The first departure, {Format(start)} UTC, is in the past.");
        else if (start > now.AddDays(ScheduleLeadDays)) problems.Add($"The first departure can be at most {ScheduleLeadDays} days ahead.");

        var (from, time) = (plane.At, start);
        DateTime? dutyStart = null;
        var dutyFirst = 1;
        var hoursLeft = plane.MaintenanceHours - plane.Hours;
        var checkTold = false;
        foreach (var (draft, i) in drafts.Select((d, i) => (d, i)))
        {
            var seq = i + 1;
            var to = (draft.To ?? "").Trim().ToUpperInvariant();
            var known = _airports.ContainsKey(from) && _airports.ContainsKey(to);
            if (to == "") problems.Add($"Leg {seq} has no destination.");
            else if (!_airports.ContainsKey(to)) problems.Add($"Leg {seq}: the website doesn't know the airport {to}.");
            else if (to == from) problems.Add($"Leg {seq} starts and ends at {to}.");
            var nm = known ? DistanceNm(from, to) : 0;
            if (known && to != from && !Reaches(type, from, to))
                problems.Add(nm > type.ReachNm
                    ? $"Leg {seq}, {from} to {to}, is {nm:N0} nm: beyond the {type.Name}'s {type.ReachNm:N0} nm."
                    : $"Leg {seq}: {to}'s runways are too short for the {type.Name}.");
            var block = known ? BlockMinutes(nm, type.Code) : 0;
            var canInterim = seq > 1 && IsHub(from);
            var interim = seq > 1 && draft.Interim;
            if (interim && !canInterim) problems.Add($"Leg {seq}: interim maintenance is done only at a hub, and {from} isn't one.");
            var minTurn = seq > 1 ? MinTurn(type, nm, interim) : 0;
            var turn = seq > 1 ? draft.Turn ?? minTurn : 0;
            if (turn < minTurn) problems.Add($"Leg {seq} needs at least {minTurn} minutes on the ground before it.");
            time = time.AddMinutes(Math.Max(turn, 0));
            // A rest on the ground ends the duty; the next leg starts another.
            if (turn >= RestMinutes) dutyStart = null;
            if (dutyStart == null) (dutyStart, dutyFirst) = (time, seq);
            var departs = time;
            time = time.AddMinutes(block);
            // Told once a duty, at the leg that runs it over.
            var duty = (int)(time - dutyStart.Value).TotalMinutes;
            if (duty > DutyMinutes && dutyFirst > 0)
            {
                warnings.Add($"Legs {dutyFirst} to {seq} keep you on duty for {Span(duty)}, over 12 hours. Give a ground time of at least {RestMinutes / 60} hours before leg {seq} for a rest.");
                dutyFirst = 0;
            }
            if (interim && canInterim) hoursLeft = InterimHours;
            hoursLeft -= block / 60.0;
            if (hoursLeft < 0 && !checkTold)
            {
                warnings.Add($"{plane.Registration} reaches its maintenance check during leg {seq}. Stop for interim maintenance at a hub before it.");
                checkTold = true;
            }
            legs.Add(new SchedulePreviewLeg(seq, from, to, _airports.TryGetValue(to, out var ap) ? ap.Info.Name : null,
                known ? RouteBetween(from, to)?.Id : null, nm, block, turn, minTurn, Format(departs), Format(time), interim, canInterim));
            from = to;
        }
        if (legs.Count > 0 && from != plane.At)
            warnings.Add($"The schedule ends at {from}, not back at {plane.At} where it starts.");
        if ((time - start).TotalDays > ScheduleMaxDays)
            problems.Add($"The schedule runs until {Format(time)} UTC, over the {ScheduleMaxDays} days a schedule may last.");
        return new SchedulePreview(legs, problems, warnings, Format(time), Math.Round(legs.Sum(l => l.BlockMinutes) / 60.0, 1),
            legs.Sum(l => l.DistanceNm), drafts);
    }

    // A schedule as its page draws it, with each leg's progress.
    private ScheduleDetails Details(ScheduleRun s)
    {
        var timed = s.Legs.Where(l => l.DepartureMinutes != null).ToList();
        var rows = s.Legs.Select(l => new ScheduleLegRow(l.Seq, l.Flight, l.From, l.To, l.DistanceNm, Format(l.Departs),
            Format(l.Arrives), l.Seq == 1 ? 0 : l.Turn, l.Status, l.DepartureMinutes, l.ArrivalMinutes,
            l.Status == "open" ? LateBy(l) : Math.Max(0, l.DepartureMinutes ?? 0), l.Interim,
            l.Status == "open" ? InterimUntil(s, l) : null)).ToList();
        return new ScheduleDetails(s.Id, s.Status, s.StatusText, s.Plane.Registration, s.Plane.Type, Format(s.Legs[0].Departs),
            Format(s.Legs[^1].Arrives), timed.Count(l => Math.Abs(l.DepartureMinutes!.Value) <= 5), timed.Count, rows,
            s.Status == "active" ? CheckDueOf(s) : null);
    }

    // Minutes the open leg is past its departure while it hasn't left; none once it is flying.
    private static int LateBy(ScheduleLeg leg)
        => leg.Booking is { FlightId: null } ? Math.Max(0, (int)(DateTime.UtcNow - leg.Departs).TotalMinutes) : 0;

    // When the interim maintenance before the leg ends, while it hasn't.
    private static string? InterimUntil(ScheduleRun s, ScheduleLeg leg)
    {
        if (!leg.Interim || leg.Seq < 2) return null;
        var until = s.Legs[leg.Seq - 2].Arrives.AddMinutes(InterimMinutes);
        return until > DateTime.UtcNow ? Format(until) : null;
    }

    // A sentence when the schedule's aircraft has flown past the hours of its check.
    private static string? CheckDueOf(ScheduleRun s)
        => s.Plane.Hours >= s.Plane.MaintenanceHours
            ? $"{s.Plane.Registration} is past its maintenance check at {s.Plane.MaintenanceHours:N0} hours. Stop for interim maintenance at a hub."
            : null;

    // Whether the type can fly the leg: within its reach, onto a runway long enough.
    private bool Reaches(PlaneType type, string from, string to)
        => DistanceNm(from, to) <= type.ReachNm
            && _airports[to].Info.Runways.Any(r => !r.Closed && r.LengthFt >= type.MinRunwayFt);

    // A 20 minute break, boarding by the aircraft's size and fuel for the next leg, to 5 minutes;
    // an interim maintenance stop adds its 12 hours.
    private static int MinTurn(PlaneType type, int nextNm, bool interim)
    {
        var turn = 20 + (type.Group == 1 ? 25 : 40) + nextNm / 100;
        return (turn + 4) / 5 * 5 + (interim ? InterimMinutes : 0);
    }

    private static bool IsHub(string ident) => Hubs.Any(h => h.Ident == ident);

    private static Route? RouteBetween(string from, string to) => _routes.FirstOrDefault(r => r.From == from && r.To == to);

    private static bool TryStart(string? text, out DateTime start)
        => DateTime.TryParseExact(text, ScheduleTime, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out start);

    private static DateTime ParseTime(string text) => DateTime.ParseExact(text, ScheduleTime, CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    private static string Format(DateTime time) => time.ToString(ScheduleTime, CultureInfo.InvariantCulture);

    private static int MinutesAfter(long unixSeconds, DateTime due)
        => (int)Math.Round((DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime - due).TotalMinutes);

    private static string Span(int minutes) => $"{minutes / 60} h {minutes % 60:00} min";

    private static IResult UnknownAircraft()
        => TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "The website doesn't know that aircraft.");

    private static IResult BadStart()
        => TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", "Give the first departure as a date and time in UTC.",
            new() { ["start"] = "Give the first departure as yyyy-MM-dd HH:mm in UTC." });
}
