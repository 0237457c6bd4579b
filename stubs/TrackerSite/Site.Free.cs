// The tracker site's stand-in: a pilot's free flights, their own fleet and logbook, and a free
// flight's finish.
using System.Globalization;
using System.Net;
using TorviRa.Core;

namespace TorviRa.Stubs;

internal sealed partial class Site
{
    /// <summary>What an account keeps of its free flying.</summary>
    internal sealed partial class Account
    {
        // The pilot's own aircraft, the one free flight saved (null while none), the flights flown
        // oldest first, their tracked seconds, and whether the pilot's record shows them.
        public readonly List<FreeAircraft> FreeFleet = [];
        public FreeForm? FreeFlight;
        public readonly List<FreeLogRow> FreeLog = [];
        public int FreeSeconds;
        public bool FreeShared;
    }

    // The networks a free flight may be flown on; "offline" is the tracker's own ATC.
    private static readonly List<NameChoice> Networks =
    [
        new("offline", "Offline"),
        new("vatsim", "VATSIM"),
        new("ivao", "IVAO"),
        new("pilotedge", "PilotEdge"),
    ];

    private int _freeAircraftIds;

    public void MapFree(RouteGroupBuilder api)
    {
        api.MapGet("/free", (HttpContext http) => Free(Who(http)));
        api.MapPost("/free/share", (ShareBody body, HttpContext http) => ShareFree(Who(http), body.Shared));
        api.MapPut("/free/flight", (SetFreeBody body, HttpContext http) => SaveFree(Who(http), body.Form, body.AircraftId, false));
        api.MapPost("/free/flight", (FreeForm form, HttpContext http) => SaveFree(Who(http), form, form.AircraftId, true));
        api.MapDelete("/free/flights/{id:int}", (int id, HttpContext http) => CancelFree(Who(http), id));
        api.MapPost("/free/import", (AliasBody body, HttpContext http) => ImportFree(Who(http), body.Alias));
        api.MapPost("/free/flights/{id:int}/planner", (int id, HttpContext http) => FreePlanner(Who(http), id));
        api.MapPost("/free/flights/{id:int}/collect", (int id, HttpContext http) => CollectFree(Who(http), id));
        api.MapPost("/free/aircraft", (FreeAircraft body, HttpContext http) => AddFreeAircraft(Who(http), body));
        api.MapDelete("/free/aircraft/{id:int}", (int id, HttpContext http) => RemoveFreeAircraft(Who(http), id));
    }

    private sealed record ShareBody(bool Shared);
    private sealed record SetFreeBody(FreeForm Form, int AircraftId);

    /// <summary>The free-flight page: the pilot's fleet, saved flight, the networks, logbook and hours.</summary>
    public IResult Free(Account a)
    {
        lock (_gate)
            return Results.Json(new FreeInfo([.. a.FreeFleet], FreeFlightOf(a), Networks, [.. Enumerable.Reverse(a.FreeLog)],
                FreeHoursOf(a), a.FreeShared, FlightsHiddenOf(a), a.Booking is { IsFree: false }));
    }

    public IResult ShareFree(Account a, bool shared)
    {
        lock (_gate)
        {
            a.FreeShared = shared;
            return Results.NoContent();
        }
    }

    /// <summary>
    /// Saves the pilot's free flight (a new one when its id is 0) and books it, so api/me shows
    /// it as the booking of Kind "free"; POST answers the id it is kept under.
    /// </summary>
    public IResult SaveFree(Account a, FreeForm form, int aircraftId, bool answerId)
    {
        lock (_gate)
        {
            if (a.Pilot == null)
                return TrackerSite.Fail(HttpStatusCode.Forbidden, "not_joined", "Join the airline first.");
            if (a.Booking is { IsFree: false })
                return TrackerSite.Fail(HttpStatusCode.Conflict, "has_booking",
                    "You have an airline booking open. Fly it or cancel it first: you can have one flight at a time.");
            if (form.Id != 0 && a.FreeFlight?.Id != form.Id)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "The website doesn't know that free flight.");
            if (FreeLive(a))
                return TrackerSite.Fail(HttpStatusCode.Conflict, "live", "The flight is being tracked: finish or abandon it first.");

            var plane = a.FreeFleet.FirstOrDefault(p => p.Id == aircraftId);
            // The fleet aircraft's registration and type stand for the form's own.
            var f = Clean(form) with
            {
                AircraftId = aircraftId, Registration = plane?.Registration ?? "", TypeCode = plane?.TypeCode ?? "",
            };
            var errors = new Dictionary<string, string>();
            if (plane == null) errors["aircraft_id"] = "Choose an aircraft of your fleet.";
            if (f.FlightNumber == "") errors["flight_number"] = "Give the flight a number.";
            foreach (var (field, ident) in new[] { ("from", f.From), ("to", f.To) })
                if (!_airports.ContainsKey(ident))
                    errors[field] = ident == "" ? $"Give the airport the flight goes {field}." : $"The website doesn't know the airport {ident}.";
            if (f.Alternate != "" && !_airports.ContainsKey(f.Alternate))
                errors["alternate"] = $"The website doesn't know the airport {f.Alternate}.";
            if (!Networks.Any(n => n.Key == f.Network)) errors["network"] = "Choose a network the website offers.";
            if (errors.Count > 0)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", string.Join(" ", errors.Values), errors);

            // A new flight takes the next booking id, so its id is never an airline booking's.
            f = f with { Id = f.Id == 0 ? _bookingIds++ : f.Id, Status = "saved" };
            a.FreeFlight = f;
            a.Booking = new Booking
            {
                Id = f.Id, Flight = f.AirlineIcao + f.FlightNumber, From = f.From, To = f.To, Aircraft = plane!.Registration,
                Type = plane.TypeCode, TypeName = plane.TypeName == "" ? plane.TypeCode : plane.TypeName, Kind = "free",
                Alternate = f.Alternate, Plan = FreePlan(f, "Planned by you."), AirlineName = f.AirlineName,
                RadioName = f.RadioName, Network = f.Network,
            };
            return answerId ? Results.Json(new SavedId(f.Id)) : Results.NoContent();
        }
    }

    // The form as typed, trimmed, with its airports in capitals and the offline network when none was chosen.
    private static FreeForm Clean(FreeForm f)
    {
        static string T(string? s) => (s ?? "").Trim();
        static string Ident(string? s) => T(s).ToUpperInvariant();
        return f with
        {
            AirlineIcao = Ident(f.AirlineIcao), AirlineName = T(f.AirlineName), RadioName = T(f.RadioName),
            FlightNumber = T(f.FlightNumber), From = Ident(f.From), To = Ident(f.To), Alternate = Ident(f.Alternate),
            Route = T(f.Route), FuelUnits = T(f.FuelUnits), DepartsAt = T(f.DepartsAt),
            Network = T(f.Network) is "" ? "offline" : T(f.Network), Notes = T(f.Notes),
            Registration = T(f.Registration), TypeCode = T(f.TypeCode),
        };
    }

    // The booking's plan from the flight's route, cruise and steps; null while it has none of them.
    private PlanInfo? FreePlan(FreeForm f, string attribution)
    {
        if (f.Route == "" && f.CruiseFt <= 0 && f.Steps is not { Count: > 0 }) return null;
        var nm = DistanceNm(f.From, f.To);
        return new PlanInfo(f.Route, f.Alternate, f.CruiseFt, nm, CruiseMinutes(nm, f.TypeCode), f.BlockFuel ?? 0, f.FuelUnits, attribution,
            f.Passengers, f.Steps);
    }

    // Whether the pilot's saved free flight is being tracked.
    private static bool FreeLive(Account a)
        => a.FreeFlight is { } f && a.Booking is { IsFree: true, Status: "flying" } b && b.Id == f.Id;

    // The saved free flight as the page reads it: "live" while it is tracked.
    private static FreeForm? FreeFlightOf(Account a)
        => a.FreeFlight is { } f ? f with { Status = FreeLive(a) ? "live" : "saved" } : null;

    /// <summary>Drops the saved free flight and its booking; not while it is tracked.</summary>
    public IResult CancelFree(Account a, int id)
    {
        lock (_gate)
        {
            if (a.FreeFlight?.Id != id)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "The website doesn't know that free flight.");
            if (FreeLive(a))
                return TrackerSite.Fail(HttpStatusCode.Conflict, "live", "The flight is being tracked: finish or abandon it first.");
            a.FreeFlight = null;
            if (a.Booking is { IsFree: true } b && b.Id == id) a.Booking = null;
            return Results.NoContent();
        }
    }

    /// <summary>The latest plan filed under the alias, as a free flight to check and save.</summary>
    public IResult ImportFree(Account a, string? alias)
    {
        lock (_gate)
        {
            alias = (alias ?? "").Trim();
            if (alias == "")
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", "Type your Navigraph alias.",
                    new() { ["alias"] = "Type your Navigraph alias." });
            var plan = _plans.Where(p => string.Equals(p.Alias, alias, StringComparison.OrdinalIgnoreCase))
                .MaxBy(p => p.Filed);
            if (plan == null)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", $"No plan has been filed under the alias {alias}.");
            // A plan filed for the saved flight keeps its aircraft and callsign; any other takes
            // the first aircraft of the pilot's fleet of the plan's type, with its airline.
            var saved = plan.Target == "free" && a.FreeFlight?.Id == plan.TargetId ? a.FreeFlight : null;
            var plane = a.FreeFleet.FirstOrDefault(p => p.Id == saved?.AircraftId)
                ?? a.FreeFleet.FirstOrDefault(p => string.Equals(p.TypeCode, plan.Type, StringComparison.OrdinalIgnoreCase));
            var p = plan.Plan;
            var form = new FreeForm(0, "", plane?.Id ?? 0, saved?.AirlineIcao ?? plane?.AirlineIcao ?? "",
                saved?.AirlineName ?? plane?.AirlineName ?? "", saved?.RadioName ?? plane?.RadioName ?? "",
                saved?.FlightNumber ?? "", plan.From, plan.To, p.Alternate, p.Route, p.CruiseFt, p.Passengers, null, p.BlockFuel,
                p.FuelUnits, "", "offline", "", p.Steps, plane?.Registration ?? "", plan.Type);
            return Results.Json(new FreeImport(form));
        }
    }

    /// <summary>The planner page for the saved free flight (Site.Dispatch.cs serves it).</summary>
    public IResult FreePlanner(Account a, int id)
    {
        lock (_gate)
            return a.FreeFlight?.Id == id
                ? Results.Json(new PlannerLink("/planner/free/" + id.ToString(CultureInfo.InvariantCulture)))
                : TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "The website doesn't know that free flight.");
    }

    /// <summary>
    /// Puts the latest plan filed on the planner for the saved free flight onto it: its route,
    /// cruise, fuel and alternate go into the flight and its booking's plan.
    /// </summary>
    public IResult CollectFree(Account a, int id)
    {
        lock (_gate)
        {
            if (a.FreeFlight is not { } f || f.Id != id)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "The website doesn't know that free flight.");
            var filed = _plans.Where(p => p.Target == "free" && p.TargetId == id).MaxBy(p => p.Filed);
            if (filed == null)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "No plan has been filed for this flight yet.");
            var p = filed.Plan;
            f = a.FreeFlight = f with
            {
                Route = p.Route, CruiseFt = p.CruiseFt, BlockFuel = p.BlockFuel, FuelUnits = p.FuelUnits,
                Alternate = p.Alternate, Steps = p.Steps,
            };
            if (a.Booking is { IsFree: true } b && b.Id == id)
            {
                b.Plan = FreePlan(f, p.Attribution);
                b.Alternate = f.Alternate;
            }
            return Results.Json(new CollectedPlan(true,
                $"The plan is on {f.AirlineIcao}{f.FlightNumber}: cruise {p.CruiseFt.ToString("N0", CultureInfo.InvariantCulture)} ft, " +
                $"block fuel {p.BlockFuel.ToString("N0", CultureInfo.InvariantCulture)} {p.FuelUnits}."));
        }
    }

    /// <summary>Adds an aircraft to the pilot's own fleet: a registration and a type, the registration theirs once.</summary>
    public IResult AddFreeAircraft(Account a, FreeAircraft body)
    {
        lock (_gate)
        {
            static string T(string? s) => (s ?? "").Trim();
            var (registration, type) = (T(body.Registration).ToUpperInvariant(), T(body.TypeCode).ToUpperInvariant());
            var errors = new Dictionary<string, string>();
            if (registration == "") errors["registration"] = "Give the aircraft's registration.";
            if (type == "") errors["type_code"] = "Give the aircraft's type, such as A320.";
            if (errors.Count > 0)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", string.Join(" ", errors.Values), errors);
            if (a.FreeFleet.Any(p => string.Equals(p.Registration, registration, StringComparison.OrdinalIgnoreCase)))
                return TrackerSite.Fail(HttpStatusCode.Conflict, "taken", $"{registration} is in your fleet already.",
                    new() { ["registration"] = $"{registration} is in your fleet already." });
            a.FreeFleet.Add(new FreeAircraft(++_freeAircraftIds, registration, type, T(body.TypeName), T(body.AirlineIcao).ToUpperInvariant(),
                T(body.AirlineName), T(body.RadioName)));
            return Results.NoContent();
        }
    }

    /// <summary>Takes an aircraft out of the pilot's fleet; not while the saved flight is flown in it.</summary>
    public IResult RemoveFreeAircraft(Account a, int id)
    {
        lock (_gate)
        {
            if (a.FreeFleet.FirstOrDefault(p => p.Id == id) is not { } plane)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "That aircraft isn't in your fleet.");
            if (a.FreeFlight?.AircraftId == id)
                return TrackerSite.Fail(HttpStatusCode.Conflict, "in_use",
                    $"Your saved flight is in {plane.Registration}: cancel it or choose another aircraft first.");
            a.FreeFleet.Remove(plane);
            return Results.NoContent();
        }
    }

    /// <summary>The pilot's free-flight hours, for api/me.</summary>
    private double FreeHoursOf(Account a) => Math.Round(a.FreeSeconds / 3600.0, 1);

    /// <summary>The free logbook and hours a pilot's record shows, when the pilot shares them; nulls otherwise.</summary>
    private (List<FreeShared>? Logbook, double? Hours) FreeSharedOf(Account a)
    {
        // A pilot who hides their flights keeps these private too, shared or not.
        if (!a.FreeShared || FlightsHiddenOf(a)) return (null, null);
        return ([.. Enumerable.Reverse(a.FreeLog).Select(l => new FreeShared(l.Date, l.Flight, l.From, l.Arrived == "" ? l.To : l.Arrived,
            l.Type, l.Minutes, l.LandingFpm))], FreeHoursOf(a));
    }

    /// <summary>The airports and type the planner page files a plan for a free flight with; null for no such free flight.</summary>
    private (string From, string To, string Type)? FreePlanTarget(int freeId)
    {
        var owner = _accounts.FirstOrDefault(a => a.FreeFlight?.Id == freeId);
        if (owner?.FreeFlight is not { } f) return null;
        var type = owner.FreeFleet.FirstOrDefault(p => p.Id == f.AircraftId)?.TypeCode ?? f.TypeCode;
        return (f.From, f.To, type);
    }

    /// <summary>
    /// A free flight's finish (the booking already cleared): it is logged where it arrived, its
    /// time goes to the free hours, and the saved flight is done with.
    /// </summary>
    private FinishResult FinishFree(Account a, Flight flight, string arrived, int? landing, int activeSeconds)
    {
        var b = flight.Booking;
        var minutes = activeSeconds / 60;
        a.FreeLog.Add(new FreeLogRow(DateTimeOffset.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), b.Flight, b.From, b.To,
            arrived == b.To ? "" : arrived, b.Aircraft, b.Type, minutes, landing));
        a.FreeSeconds += activeSeconds;
        if (a.FreeFlight?.Id == flight.Id) a.FreeFlight = null;
        return new("logged", [], null!, Arrived: arrived, Minutes: minutes, LandingFpm: landing);
    }
}
