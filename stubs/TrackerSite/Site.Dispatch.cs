// The tracker site's stand-in: dispatch and bookings, the jump, the planner page and its plans, a
// manual report, and the outcome of a diversion.
using System.Globalization;
using System.Net;
using TorviRa.Core;

namespace TorviRa.Stubs;

internal sealed partial class Site
{
    internal sealed partial class Account
    {
        // When the pilot last travelled free, which the next jump waits on.
        public DateTimeOffset? LastJump;
        // The flights reported by hand, oldest first.
        public readonly List<ReportRow> HandReports = [];
        // The types the pilot is rated on: those held at the start, and each passed a check ride on.
        public readonly HashSet<string> TypeRatings = [];
        // The flight that finished at the airport it diverted to, while dispatch waits for the answer.
        public Flight? DiversionWaiting;
    }

    internal sealed partial class Flight
    {
        // What the pilot said caused a fuel diversion; null while not told.
        public FuelCauseResult? DiversionFuelCause;
    }

    /// <summary>A cause of a fuel diversion: Part names the pilot's part in it (null when it wasn't theirs) and the points it costs.</summary>
    internal sealed record FuelCause(string Key, string Label, string? Part, int Lost);

    // The causes a pilot may give for a fuel diversion; the key is what the app sends back.
    private static readonly List<FuelCause> FuelCauses =
    [
        new("planning", "Too little fuel was planned or loaded", "planning", 10),
        new("management", "Fuel was mismanaged in flight", "flying", 10),
        new("holding", "Holding or delays on the way", null, 0),
        new("wind", "Stronger headwinds than forecast", null, 0),
        new("leak", "A leak or a fault in the fuel system", null, 0),
    ];

    // How long a pilot waits between two free moves.
    private const int JumpHours = 24;

    // The hours an aircraft flies between two maintenance checks.
    private const int CheckHours = 500;

    private const string PlannerName = "the tracker stand-in's planner";

    internal sealed record BookBody(int AircraftId, string To, int? RouteId, string Departure);
    private sealed record ToBody(string To);
    private sealed record AliasBody(string Alias);
    internal sealed record ReportBody(string Date, string Hours, string Minutes, string Arrived, string Note);
    private sealed record ChoiceBody(string Choice);
    private sealed record CauseBody(string Cause);

    public void MapDispatch(RouteGroupBuilder api)
    {
        api.MapGet("/dispatch", (HttpContext http) => Dispatch(Who(http)));
        api.MapGet("/dispatch/legs", (int aircraft_id, string? length, HttpContext http) => Legs(Who(http), aircraft_id, length ?? "short"));
        api.MapPost("/bookings", (BookBody body, HttpContext http) => Book(Who(http), body));
        api.MapDelete("/bookings/{id:int}", (int id, HttpContext http) => CancelBooking(Who(http), id));
        api.MapPost("/jump", (ToBody body, HttpContext http) => Jump(Who(http), body.To));
        api.MapPost("/bookings/{id:int}/planner", (int id, HttpContext http) => PlannerLinkOf(Who(http), id));
        api.MapPost("/bookings/{id:int}/collect", (int id, HttpContext http) => Collect(Who(http), id));
        api.MapGet("/bookings/{id:int}/briefing", (int id, HttpContext http) => Briefing(Who(http), id));
        api.MapPost("/bookings/{id:int}/import", (int id, AliasBody body, HttpContext http) => Import(Who(http), id, body.Alias));
        api.MapPost("/bookings/{id:int}/report", (int id, ReportBody body, HttpContext http) => Report(Who(http), id, body));
        api.MapPost("/diversion/choice", (ChoiceBody body, HttpContext http) => DiversionChoice(Who(http), body.Choice));
        api.MapPost("/diversion/fuel", (CauseBody body, HttpContext http) => DiversionFuel(Who(http), body.Cause));
    }

    /// <summary>The planner's pages, outside the API: the app opens them without a token.</summary>
    public void MapPlanner(WebApplication app)
    {
        foreach (var target in new[] { "bookings", "free" })
        {
            app.MapGet($"/planner/{target}/{{id:int}}", (int id) => PlannerPage(target, id, null, null));
            app.MapPost($"/planner/{target}/{{id:int}}", async (int id, HttpContext http) =>
                FilePlan(target, id, await http.Request.ReadFormAsync()));
        }
        app.MapGet("/planner/saved", () => Results.Content(
            "<!doctype html><title>Plan saved</title><p>Your plan is saved. Close this window to take it back to the tracker.</p>",
            "text/html"));
    }

    /// <summary>The diversion api/me shows for the dispatcher to settle; null while none waits.</summary>
    private DiversionPending? DiversionOf(Account a)
    {
        if (a.DiversionWaiting is not { } flight) return null;
        var b = flight.Booking;
        var at = b.DivertedTo!;
        var fuel = b.DivertReasonKey == "fuel";
        var message = fuel
            ? $"You landed at {at} instead of {b.To} with fuel running low. Tell dispatch what caused it."
            : $"You landed at {at} instead of {b.To}. Reason: {b.DivertReason}. Wait and fly on to {b.To} in {b.Aircraft}, "
                + "or report to dispatch if it won't clear soon.";
        return new DiversionPending(flight.Id, b.Flight, at, b.To, b.DivertReason, !fuel, fuel, message,
            fuel ? [.. FuelCauses.Select(c => new FuelCauseChoice(c.Key, c.Label))] : []);
    }

    /// <summary>After an airline flight's finish (the booking already cleared), what follows where it arrived.</summary>
    private void Flown(Account a, Flight flight, string arrived)
    {
        var b = flight.Booking;
        // A check ride flown and accepted rates the pilot on the type; one sent to staff isn't passed yet.
        if (b.Kind == "check" && flight.Result is { } result)
        {
            var passed = result.Status == "accepted";
            if (passed) a.TypeRatings.Add(b.Type);
            flight.Result = result with { Check = new CheckOutcome(passed ? "passed" : "failed", passed ? [] : result.Problems, b.TypeName) };
        }
        // A ferry that reached a hub has had its check there.
        if (b.Kind == "ferry" && Hubs.Any(h => h.Ident == arrived) && PlaneOf(b) is { } plane)
            plane.MaintenanceHours = (int)plane.Hours + CheckHours;
        // Landing where it diverted to leaves dispatch waiting for the pilot's answer.
        if (b.DivertedTo != null && arrived == b.DivertedTo) a.DiversionWaiting = flight;
    }

    private Plane? PlaneOf(Booking b) => _fleet.FirstOrDefault(p => p.Id == b.AircraftId);

    // A pilot not yet in the airline has no dispatch.
    private static IResult? Unjoined(Account a) => a.Pilot == null
        ? TrackerSite.Fail(HttpStatusCode.Conflict, "not_joined", "Join the airline first.")
        : null;

    // The account's own airline booking of that id; null for another or a free flight's.
    private static Booking? Own(Account a, int id) => a.Booking is { IsFree: false } b && b.Id == id ? b : null;

    private static IResult NoBooking()
        => TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "That booking isn't yours, or it has ended.");


    // Every type needs a rating: the first flight in one is its check ride.
    private static bool Rated(Account a, string type) => a.TypeRatings.Contains(type);

    private static bool Due(Plane p) => p.Hours >= p.MaintenanceHours;


    private int LongestRunway(string ident) => _airports[ident].Info.Runways.Where(r => !r.Closed).Select(r => r.LengthFt).DefaultIfEmpty(0).Max();

    // The held route flying that leg in that type, if any.
    private static Route? RouteOf(string from, string to, string type)
        => _routes.FirstOrDefault(r => r.From == from && r.To == to && r.Type == type);

    /// <summary>The dispatch desk: where the pilot is, the booking, the aircraft, the next move, reports and ferries.</summary>
    public IResult Dispatch(Account a)
    {
        lock (_gate)
        {
            if (Unjoined(a) is { } refused) return refused;
            var pilot = a.Pilot!;
            var types = Unlocked(pilot).ToHashSet();
            var flyable = _fleet.Where(p => p.Status == "available" && types.Contains(p.Type) && !Due(p)).ToList();
            AircraftChoice Choice(Plane p) => new(p.Id, p.Registration, p.Type, Types[p.Type].Name, p.At, !Rated(a, p.Type));
            var here = flyable.Where(p => p.At == pilot.At).Select(Choice).ToList();
            var elsewhere = flyable.Where(p => p.At != pilot.At).Select(Choice).ToList();
            // Aircraft due their check go to the nearest other hub, flown by a pilot rated on them.
            var ferries = new List<FerryChoice>();
            foreach (var p in _fleet.Where(p => p.Status == "available" && Due(p) && types.Contains(p.Type) && Rated(a, p.Type)))
            {
                if (Hubs.Where(h => h.Ident != p.At).MinBy(h => DistanceNm(p.At, h.Ident)) is not { } hub) continue;
                var nm = DistanceNm(p.At, hub.Ident);
                ferries.Add(new FerryChoice(p.Id, p.Registration, p.Type, Types[p.Type].Name, p.At, p.At == pilot.At, hub.Ident,
                    _airports[hub.Ident].Info.Name, nm, BlockMinutes(nm, p.Type), hub.Ident));
            }
            var next = a.LastJump?.AddHours(JumpHours) is { } after && after > DateTimeOffset.UtcNow ? after : (DateTimeOffset?)null;
            var booking = a.Booking is { IsFree: false } b ? Info(b) : null;
            return Results.Json(new DispatchInfo(pilot.At, booking!, here, elsewhere, next, JumpHours,
                [.. Bands.Select(band => new LengthChoice(band.Key, band.Label))],
                [.. Enumerable.Reverse(a.HandReports)], ferries));
        }
    }

    /// <summary>The held airports a free aircraft here can reach in a length band, with a runway long enough.</summary>
    public IResult Legs(Account a, int aircraftId, string length)
    {
        lock (_gate)
        {
            if (Unjoined(a) is { } refused) return refused;
            var pilot = a.Pilot!;
            if (_fleet.FirstOrDefault(p => p.Id == aircraftId && p.At == pilot.At && p.Status == "available") is not { } plane)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", $"That aircraft isn't free at {pilot.At}.");
            if (Bands.FirstOrDefault(band => band.Key == length) is not { } chosen)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", "Pick one of the lengths offered.");
            var type = Types[plane.Type];
            var home = _airports.ContainsKey(a.Hub) ? a.Hub : null;
            var legs = new List<LegRow>();
            foreach (var ident in _airports.Keys.Where(i => i != plane.At))
            {
                var nm = DistanceNm(plane.At, ident);
                if (nm < chosen.MinNm || nm >= chosen.MaxNm || nm > type.ReachNm || LongestRunway(ident) < type.MinRunwayFt) continue;
                var route = RouteOf(plane.At, ident, plane.Type);
                var kind = route != null ? "route"
                    : ident == home ? "hub"
                    : home != null && DistanceNm(ident, home) < DistanceNm(plane.At, home) ? "towards"
                    : "";
                legs.Add(new LegRow(ident, _airports[ident].Info.Name, nm, BlockMinutes(nm, plane.Type), kind, route?.Id));
            }
            // The airline's own routes first, then home, then on the way home, each nearest first.
            var order = new[] { "route", "hub", "towards", "" };
            return Results.Json(new LegList(type.ReachNm, type.MinRunwayFt,
                [.. legs.OrderBy(l => Array.IndexOf(order, l.Kind)).ThenBy(l => l.DistanceNm)]));
        }
    }

    /// <summary>Books a leg from here in a free aircraft here; a due aircraft's leg is its ferry to a hub.</summary>
    public IResult Book(Account a, BookBody body)
    {
        lock (_gate)
        {
            if (Unjoined(a) is { } refused) return refused;
            var pilot = a.Pilot!;
            if (a.Booking != null)
                return TrackerSite.Fail(HttpStatusCode.Conflict, "has_booking",
                    a.Booking.IsFree ? "Finish or cancel your free flight first." : $"You already have {a.Booking.Flight} booked. Fly it or cancel it first.");
            if (_fleet.FirstOrDefault(p => p.Id == body.AircraftId) is not { } plane)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "The website doesn't know that aircraft.");
            if (plane.At != pilot.At || plane.Status != "available")
                return TrackerSite.Fail(HttpStatusCode.Conflict, "not_free", $"{plane.Registration} isn't free at {pilot.At}.");
            if (!Unlocked(pilot).Contains(plane.Type))
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", $"Your rank doesn't fly the {plane.Type} yet.");
            var to = (body.To ?? "").Trim().ToUpperInvariant();
            if (!_airports.ContainsKey(to)) return Unknown(to);
            if (to == plane.At)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", $"{plane.Registration} is already at {to}.");
            var type = Types[plane.Type];
            var nm = DistanceNm(plane.At, to);
            if (nm > type.ReachNm)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid",
                    $"{to} is {nm.ToString("N0", CultureInfo.InvariantCulture)} nm away, beyond the {plane.Type}'s reach of {type.ReachNm.ToString("N0", CultureInfo.InvariantCulture)} nm.");
            if (LongestRunway(to) < type.MinRunwayFt)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid",
                    $"{to}'s runways are too short for the {plane.Type}, which needs {type.MinRunwayFt.ToString("N0", CultureInfo.InvariantCulture)} ft.");
            string kind;
            if (Due(plane))
            {
                if (!Rated(a, plane.Type))
                    return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", $"A ferry needs a pilot rated on the {plane.Type}.");
                if (!Hubs.Any(h => h.Ident == to))
                    return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid",
                        $"{plane.Registration} is due its check, so it can only be ferried to a hub: {string.Join(" or ", Hubs.Where(h => h.Ident != plane.At).Select(h => h.Ident))}.");
                kind = "ferry";
            }
            else kind = Rated(a, plane.Type) ? "normal" : "check";
            Route? route = null;
            if (body.RouteId is { } routeId)
            {
                route = _routes.FirstOrDefault(r => r.Id == routeId);
                if (route == null || route.From != plane.At || route.To != to)
                    return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", $"That route doesn't fly {plane.At} to {to}.");
            }
            // A destination typed by hand still flies the airline's route when there is one.
            route ??= kind == "ferry" ? null : RouteOf(plane.At, to, plane.Type);
            var departure = (body.Departure ?? "").Trim();
            TimeOnly departs = default;
            if (departure != "" && !TimeOnly.TryParseExact(departure, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out departs))
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", "Give the departure time as hours and minutes UTC, like 14:35.");
            var booking = NewBooking(a, plane, to, route, kind);
            if (departure != "") Times(booking, departs, nm);
            a.Booking = booking;
            return Results.NoContent();
        }
    }

    // The departure and the arrival the estimate gives, in UTC hours and minutes.
    private static void Times(Booking b, TimeOnly departs, int nm)
    {
        b.DepartsUtc = departs.ToString("HH:mm", CultureInfo.InvariantCulture);
        b.ArrivesUtc = departs.AddMinutes(BlockMinutes(nm, b.Type)).ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>Cancels the pilot's own booking while it is only booked, freeing its aircraft.</summary>
    public IResult CancelBooking(Account a, int id)
    {
        lock (_gate)
        {
            if (Own(a, id) is not { } b) return NoBooking();
            if (b.Status != "booked")
                return TrackerSite.Fail(HttpStatusCode.Conflict, "not_booked",
                    b.Status == "flying" ? "The tracker is recording this flight; abandon it before cancelling." : "This booking can't be cancelled now.");
            if (PlaneOf(b) is { } plane) plane.Status = "available";
            a.Booking = null;
            return Results.NoContent();
        }
    }

    /// <summary>Moves the pilot, not an aircraft, to a held airport, once every JumpHours.</summary>
    public IResult Jump(Account a, string to)
    {
        lock (_gate)
        {
            if (Unjoined(a) is { } refused) return refused;
            to = (to ?? "").Trim().ToUpperInvariant();
            if (a.Booking != null)
                return TrackerSite.Fail(HttpStatusCode.Conflict, "has_booking", "You can't move while you have a booking open.");
            if (a.LastJump?.AddHours(JumpHours) is { } after && after > DateTimeOffset.UtcNow)
                return TrackerSite.Fail(HttpStatusCode.Conflict, "too_soon",
                    $"You can move again after {after.ToString("d MMM, HH:mm", CultureInfo.InvariantCulture)} UTC.");
            if (!_airports.ContainsKey(to)) return Unknown(to);
            if (to == a.Pilot!.At) return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", $"You're already at {to}.");
            a.Pilot = a.Pilot! with { At = to };
            a.LastJump = DateTimeOffset.UtcNow;
            return Results.NoContent();
        }
    }

    /// <summary>The planner page of the pilot's booking, which the app opens in its window.</summary>
    public IResult PlannerLinkOf(Account a, int id)
    {
        lock (_gate)
            return Own(a, id) is null ? NoBooking()
                : Results.Json(new PlannerLink("/planner/bookings/" + id.ToString(CultureInfo.InvariantCulture)));
    }

    // The airports and type a plan is filed for: an airline booking's, or a free flight's; null for none.
    private (string From, string To, string Type)? PlanTarget(string target, int id)
    {
        if (target == "free") return FreePlanTarget(id);
        return _accounts.Select(a => a.Booking).FirstOrDefault(b => b is { IsFree: false } && b.Id == id) is { } booking
            ? (booking.From, booking.To, booking.Type) : null;
    }

    private static IResult Page(string title, string body, int status = 200)
        => Results.Content($"<!doctype html><title>{WebUtility.HtmlEncode(title)}</title>{body}", "text/html", statusCode: status);

    /// <summary>The planner page's form for a booking or free flight, with the fields and errors given back.</summary>
    public IResult PlannerPage(string target, int id, IFormCollection? form, List<string>? errors)
    {
        lock (_gate)
        {
            if (PlanTarget(target, id) is not { } flight)
                return Page("Not found", "<p>There is no such flight to plan. It may have been flown or cancelled.</p>", 404);
            var (from, to, type) = flight;
            string Value(string name) => WebUtility.HtmlEncode(form?[name].ToString() ?? "");
            var problems = errors is { Count: > 0 }
                ? "<ul>" + string.Concat(errors.Select(e => $"<li>{WebUtility.HtmlEncode(e)}</li>")) + "</ul>" : "";
            var path = $"/planner/{target}/{id.ToString(CultureInfo.InvariantCulture)}";
            return Page($"Plan {from} to {to}", $"""
                <h1>Plan {WebUtility.HtmlEncode(from)} to {WebUtility.HtmlEncode(to)} in the {WebUtility.HtmlEncode(type)}</h1>
                {problems}
                <form method="post" action="{path}">
                <p><label>Your alias <input name="alias" maxlength="64" value="{Value("alias")}"></label></p>
                <p><label>Route <input name="route" size="60" value="{Value("route")}"></label></p>
                <p><label>Cruise level (flight level, like 350) <input name="cruise" maxlength="6" value="{Value("cruise")}"></label></p>
                <p><label>Block fuel (kg) <input name="fuel" maxlength="7" value="{Value("fuel")}"></label></p>
                <p><label>Alternate (airport code, optional) <input name="alternate" maxlength="4" value="{Value("alternate")}"></label></p>
                <p><button>File the plan</button></p>
                </form>
                """, errors is { Count: > 0 } ? 422 : 200);
        }
    }

    /// <summary>Files the planner form's plan for the booking or free flight, then goes to the saved page.</summary>
    public IResult FilePlan(string target, int id, IFormCollection form)
    {
        lock (_gate)
        {
            if (PlanTarget(target, id) is not { } flight) return PlannerPage(target, id, form, null);
            var (from, to, type) = flight;
            var errors = new List<string>();
            var alias = form["alias"].ToString().Trim();
            if (alias == "") errors.Add("Give your alias, so the plan can be imported under it.");
            var route = string.Join(' ', form["route"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
            if (route == "") errors.Add("Give the route, or DCT for direct.");
            var cruise = form["cruise"].ToString().Trim().ToUpperInvariant();
            if (cruise.StartsWith("FL", StringComparison.Ordinal)) cruise = cruise[2..];
            if (!int.TryParse(cruise, NumberStyles.None, CultureInfo.InvariantCulture, out var level) || level is < 10 or > 450)
                errors.Add("Give the cruise level as a flight level from 10 to 450, like 350.");
            if (!int.TryParse(form["fuel"].ToString().Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var fuel) || fuel is < 1 or > 500000)
                errors.Add("Give the block fuel in whole kilograms.");
            var alternate = form["alternate"].ToString().Trim().ToUpperInvariant();
            if (alternate != "" && !_airports.ContainsKey(alternate)) errors.Add($"The website doesn't know the alternate {alternate}.");
            if (errors.Count > 0) return PlannerPage(target, id, form, errors);
            var nm = _airports.ContainsKey(from) && _airports.ContainsKey(to) ? DistanceNm(from, to) : 0;
            var plan = new PlanInfo(route, alternate, level * 100, nm, CruiseMinutes(nm, type), fuel, "kg",
                $"Planned on {PlannerName}, {DateTimeOffset.UtcNow.ToString("d MMM yyyy", CultureInfo.InvariantCulture)}");
            _plans.Add(new FiledPlan(alias, target, id, from, to, type, plan, DateTimeOffset.UtcNow));
            return Results.Redirect("/planner/saved");
        }
    }

    /// <summary>Puts the latest plan filed on the planner page for the booking onto it.</summary>
    public IResult Collect(Account a, int id)
    {
        lock (_gate)
        {
            if (Own(a, id) is not { } b) return NoBooking();
            if (_plans.LastOrDefault(p => p.Target == "bookings" && p.TargetId == id) is not { } filed)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "no_plan", "No plan has been filed for this booking yet.");
            b.Plan = filed.Plan;
            return Results.Json(new CollectedPlan(true,
                $"Your plan for {b.Flight} is on the booking: FL{(filed.Plan.CruiseFt / 100).ToString(CultureInfo.InvariantCulture)}, {filed.Plan.DistanceNm.ToString("N0", CultureInfo.InvariantCulture)} nm."));
        }
    }

    /// <summary>The booking's plan written out.</summary>
    public IResult Briefing(Account a, int id)
    {
        lock (_gate)
        {
            if (Own(a, id) is not { } b) return NoBooking();
            if (b.Plan is not { } p)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "no_plan", "This booking has no plan yet.");
            string Line(string label, string value) => label.PadRight(12) + value + "\n";
            var text = Line("Flight", b.Flight)
                + Line("From", $"{b.From} {_airports[b.From].Info.Name}")
                + Line("To", $"{b.To} {_airports[b.To].Info.Name}")
                + Line("Aircraft", $"{b.Aircraft} {b.TypeName}")
                + (b.DepartsUtc == "" ? "" : Line("Times", $"off {b.DepartsUtc} UTC, in {b.ArrivesUtc} UTC"))
                + Line("Route", p.Route)
                + Line("Cruise", "FL" + (p.CruiseFt / 100).ToString("000", CultureInfo.InvariantCulture))
                + Line("Distance", p.DistanceNm.ToString("N0", CultureInfo.InvariantCulture) + " nm")
                + Line("En route", $"{p.EnrouteMinutes / 60}:{p.EnrouteMinutes % 60:00}")
                + Line("Block fuel", $"{p.BlockFuel.ToString("N0", CultureInfo.InvariantCulture)} {p.FuelUnits}")
                + Line("Alternate", p.Alternate == "" ? "none" : $"{p.Alternate} {_airports[p.Alternate].Info.Name}");
            return Results.Json(new PlanBriefing(text, "", p.Attribution));
        }
    }

    /// <summary>Puts the latest plan filed under the alias onto the booking, when it flies the same airports.</summary>
    public IResult Import(Account a, int id, string alias)
    {
        lock (_gate)
        {
            if (Own(a, id) is not { } b) return NoBooking();
            alias = (alias ?? "").Trim();
            if (alias == "") return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", "Give your alias.");
            if (_plans.LastOrDefault(p => string.Equals(p.Alias, alias, StringComparison.OrdinalIgnoreCase)) is not { } filed)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "no_plan", $"No plan has been filed under {alias}.");
            if (filed.From != b.From || filed.To != b.To)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "wrong_plan",
                    $"Your latest plan flies {filed.From} to {filed.To}, but this booking is {b.From} to {b.To}. Plan this flight, then import it.");
            b.Plan = filed.Plan;
            return Results.NoContent();
        }
    }

    /// <summary>A flight flown without the tracker: checked field by field, then it waits for staff.</summary>
    public IResult Report(Account a, int id, ReportBody body)
    {
        lock (_gate)
        {
            if (Own(a, id) is not { } b) return NoBooking();
            if (b.Kind == "check")
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "check_ride", "A check ride must be tracked; it can't be reported by hand.");
            if (b.Status != "booked")
                return TrackerSite.Fail(HttpStatusCode.Conflict, "not_booked", "The tracker is recording this flight, so it can't be reported by hand.");
            var errors = new Dictionary<string, string>();
            if (!DateOnly.TryParseExact((body.Date ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                errors["date"] = "Give the date you flew as year-month-day, like 2025-06-01.";
            else if (date > DateOnly.FromDateTime(DateTime.UtcNow))
                errors["date"] = "The date you flew can't be ahead of today.";
            var hoursOk = int.TryParse((body.Hours ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var hours) && hours <= 24;
            if (!hoursOk) errors["hours"] = "Give the hours as a whole number from 0 to 24.";
            var minutesOk = int.TryParse((body.Minutes ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var minutes) && minutes <= 59;
            if (!minutesOk) errors["minutes"] = "Give the minutes as a whole number from 0 to 59.";
            else if (hoursOk && hours * 60 + minutes == 0) errors["minutes"] = "Give how long you were flying.";
            var arrived = (body.Arrived ?? "").Trim().ToUpperInvariant();
            if (!_airports.ContainsKey(arrived))
                errors["arrived"] = arrived == "" ? "Give the airport you landed at." : $"The website doesn't know the airport {arrived}.";
            if (errors.Count > 0)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", "Check the fields marked.", errors);

            // Sent to staff: the booking ends, and the pilot and the aircraft are where it landed.
            b.Status = "reported";
            a.Booking = null;
            a.HandReports.Add(new ReportRow(b.Flight, b.From, arrived, "review", null));
            a.Pilot = a.Pilot! with { At = arrived };
            if (PlaneOf(b) is { } plane)
            {
                plane.Status = "available";
                plane.At = arrived;
            }
            return Results.NoContent();
        }
    }

    /// <summary>After a diversion that waits: fly on to the destination in the same aircraft, or report and send it home empty.</summary>
    public IResult DiversionChoice(Account a, string choice)
    {
        lock (_gate)
        {
            if (a.DiversionWaiting is not { Booking: { DivertReasonKey: not "fuel" } b })
                return TrackerSite.Fail(HttpStatusCode.Conflict, "nothing_waiting", "Dispatch isn't waiting for a choice from you.");
            var plane = PlaneOf(b);
            switch (choice)
            {
                case "flyon":
                    if (a.Booking != null)
                        return TrackerSite.Fail(HttpStatusCode.Conflict, "has_booking", $"You already have {a.Booking.Flight} booked. Cancel it to fly on.");
                    if (plane == null || plane.Status != "available" || plane.At != b.DivertedTo)
                        return TrackerSite.Fail(HttpStatusCode.Conflict, "not_free", $"{b.Aircraft} is no longer free at {b.DivertedTo}.");
                    // The same flight, the rest of the way, leaving once there is time to plan it.
                    var booking = NewBooking(a, plane, b.To, RouteOf(plane.At, b.To, plane.Type), b.Kind);
                    booking.Flight = b.Flight;
                    var now = DateTime.UtcNow.AddMinutes(30);
                    Times(booking, TimeOnly.FromDateTime(now.AddMinutes(4 - (now.Minute + 4) % 5)), DistanceNm(booking.From, booking.To));
                    a.Booking = booking;
                    Note(a, $"{b.Flight} on to {b.To}",
                        $"Dispatch has {b.Aircraft} booked from {booking.From} to {b.To}, departing {booking.DepartsUtc} UTC, due in at {booking.ArrivesUtc} UTC.");
                    break;
                case "report":
                    // The aircraft goes back to its hub without the pilot, who stays where they landed.
                    var home = plane?.Hub ?? a.Hub;
                    if (plane is { Status: "available" }) plane.At = plane.Hub;
                    Note(a, $"{b.Flight}: dispatch has your report",
                        $"Conditions at {b.To} won't clear soon, so {b.Aircraft} is flown empty to {home}. Book your next flight from {b.DivertedTo} on the dispatch page.");
                    break;
                default:
                    return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", "Choose to fly on or to report to dispatch.");
            }
            a.DiversionWaiting = null;
            return Results.NoContent();
        }
    }

    /// <summary>After a fuel diversion: what caused it, which the flight keeps.</summary>
    public IResult DiversionFuel(Account a, string cause)
    {
        lock (_gate)
        {
            if (a.DiversionWaiting is not { Booking.DivertReasonKey: "fuel" } flight)
                return TrackerSite.Fail(HttpStatusCode.Conflict, "nothing_waiting", "Dispatch isn't waiting to hear about a fuel diversion.");
            if (FuelCauses.FirstOrDefault(c => c.Key == cause) is not { } chosen)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", "Choose one of the causes offered.");
            flight.DiversionFuelCause = new FuelCauseResult(chosen.Label, chosen.Part!, chosen.Lost);
            a.DiversionWaiting = null;
            Note(a, $"{flight.Booking.Flight}: fuel diversion noted",
                $"Dispatch has noted what caused it: {chosen.Label}. "
                + (chosen.Part == null ? "It wasn't down to you." : "It was down to you."));
            return Results.NoContent();
        }
    }
}
