// The tracker site's stand-in: the airline's pages, a pilot's record, join, rank, settings and
// devices, checklists and a flight's report.
using System.Globalization;
using System.Net;
using TorviRa.Core;
using TorviRa.Core.Cabin;
using TorviRa.Core.Events;

namespace TorviRa.Stubs;

internal sealed partial class Site
{
    /// <summary>What the pilot has set on the site, and what they have answered to a rank offer.</summary>
    internal sealed partial class Account
    {
        public readonly PilotSettings Settings = new();
        // The rank whose offer the pilot declined; null while none is.
        public string? DeclinedRank;
        public bool SeniorDeclined, Senior;
    }

    /// <summary>An account's settings, each a key of its choice list.</summary>
    internal sealed class PilotSettings
    {
        public string NameShown = "full", RatingShown = "private", RealismEvents = "all";
        public bool FlightsHidden;
        public bool CopilotRequests = true;
        public List<string> CopilotShows = ["group", "hours", "flights"];
    }

    // The flaps and autobrake settings a type's checklists name.
    private sealed record TypeSettings(string TakeoffFlaps, string LandingFlaps, string TakeoffAutobrake, string LandingAutobrake);

    private const string AirlineTitle = "TorviRa Virtual";

    // Dates of birth the site holds: an account without one, or under 18, shows only its callsign.
    private static readonly Dictionary<int, DateOnly> Born = new() { [1] = new(1990, 4, 2), [2] = new(1978, 11, 20) };

    private static readonly List<NameChoice> RatingChoices = [new("private", "Only me"), new("pilots", "Every pilot")];

    // Keys of what a co-pilot's profile of this pilot shows (CoPilotProfile's Group, Grade, Hours and Flights).
    private static readonly List<NameChoice> CopilotShowChoices =
        [new("group", "My group"), new("grade", "My rating"), new("hours", "My hours"), new("flights", "My recent flights")];

    // "no_failures" leaves out the areas that can fail something in the aircraft.
    private static readonly List<NameChoice> RealismChoices =
        [new("all", "All of them"), new("no_failures", "None that fail the aircraft"), new("none", "None")];

    private static readonly Dictionary<string, TypeSettings> ChecklistSettings = new()
    {
        ["A320"] = new("1+F", "FULL", "MAX", "LO"),
        ["B738"] = new("5", "30", "RTO", "2"),
        ["A333"] = new("1+F", "FULL", "MAX", "LO"),
    };

    // What each procedure the tracker checks asks of the pilot; a miss names the check's key.
    private static readonly Dictionary<string, string> ProcedureLabels = new()
    {
        ["landing_lights"] = "Landing lights on below 10,000 ft",
        ["seatbelts"] = "Seat belt signs on for taxi, takeoff, approach and landing",
        ["beacon"] = "Beacon on while the engines run",
        ["strobes"] = "Strobes on for takeoff and landing",
        ["nav_lights"] = "Navigation lights on while the engines run",
        ["taxi_lights"] = "Taxi light on while taxiing",
        ["speed_250"] = "250 kt or less below 10,000 ft",
        ["taxi_speed"] = "30 kt or less while taxiing",
        ["cabin_secure"] = "Cabin secured before takeoff and landing",
        ["atc_level"] = "The cleared level kept",
        ["atc_restriction"] = "The procedure's height restrictions kept",
    };

    // How the passengers' reasons read, for the keys of the cabin's ledger.
    private static readonly Dictionary<string, string> FactorLabels = new()
    {
        ["landing"] = "The landing",
        ["pax_bank"] = "Steep turns",
        ["pax_gforce"] = "Jolts",
        ["pax_rough_belts"] = "Seat belt signs off in rough air",
        ["bounce"] = "Bouncing on landing",
        ["cabin_late"] = "The cabin wasn't ready",
        ["pax_wait"] = "A long wait without a word",
        ["pax_announce"] = "Your announcements",
        ["pax_service"] = "The cabin service",
    };

    // What the pilot is asked to do where a happening matters, by area; an area not here isn't judged.
    private static readonly Dictionary<string, string[]> HandlingNeeds = new()
    {
        ["wildlife"] = ["emergency", "divert"],
        ["weather"] = ["divert"],
        ["airport"] = ["divert"],
        ["medical"] = ["emergency", "divert"],
        ["smoke"] = ["emergency", "divert"],
        ["systems"] = ["emergency", "divert"],
        ["radio"] = ["squawk7600"],
    };

    private static readonly Dictionary<string, (string Did, string Missed)> HandlingWords = new()
    {
        ["emergency"] = ("You declared an emergency", "You didn't declare an emergency"),
        ["divert"] = ("You landed elsewhere than planned", "You didn't divert or return"),
        ["squawk7600"] = ("You squawked 7600", "You didn't squawk 7600"),
    };

    // What a check ride asks, as the finish checks it.
    private const string CheckLimits =
        "Land at the booked airport with the tracker on, without slew or a crash.";

    // Points a missed need costs airmanship.
    private const int HandlingLost = 10;

    private static readonly (string Key, string Label)[] Parts =
        [("airmanship", "Airmanship"), ("procedures", "Airline procedures"), ("punctuality", "Punctuality"), ("passengers", "Passenger satisfaction")];

    private sealed record JoinBody(int HubId);
    private sealed record RankBody(string Choice);

    /// <summary>The airline pages, a pilot's record, join, rank, settings and devices, checklists and a flight's report.</summary>
    public void MapAirline(RouteGroupBuilder api)
    {
        api.MapGet("/airline", () => AirlineOverview());
        api.MapGet("/airline/pilots", () => AirlinePilots());
        api.MapGet("/airline/fleet", () => AirlineFleet());
        api.MapGet("/airline/routes", () => AirlineRoutes());
        api.MapGet("/airline/pilots/{id:int}", (int id, HttpContext http) => Pilot(Who(http), id));
        api.MapGet("/join", (HttpContext http) => JoinForm(Who(http)));
        api.MapPost("/join", (JoinBody body, HttpContext http) => Join(Who(http), body.HubId));
        api.MapPost("/rank", (RankBody body, HttpContext http) => RankChoice(Who(http), body.Choice));
        api.MapGet("/settings", (HttpContext http) => SettingsOf(Who(http)));
        api.MapPut("/settings", (SettingsInfo body, HttpContext http) => SaveSettings(Who(http), body));
        api.MapDelete("/devices/{id:int}", (int id, HttpContext http) => RemoveDevice(Who(http), id));
        api.MapGet("/checklists", () => Checklists());
        api.MapGet("/flights/{id:int}/report", (int id, HttpContext http) => FlightReport(Who(http), id));
    }

    /// <summary>The airline's name, totals, ranks with the types each unlocks, hubs and types.</summary>
    public IResult AirlineOverview()
    {
        lock (_gate)
        {
            var pilots = _accounts.Count(a => a.Pilot != null);
            var stats = new Stats(pilots, _fleet.Count, Hubs.Length, Types.Count, _flights.Values.Count(f => f.Log != null));
            var ranks = Ranks.Select(r => new RankRow(r.Name, r.MinHours, [.. r.Types.Select(t => Types[t].Name)])).ToList();
            var hubs = Hubs.Select(h => new AirportRow(h.Ident, _airports[h.Ident].Info.Name)).ToList();
            var types = Types.Values.Select(t => new TypeRow(t.Code, t.Name, t.Group)).ToList();
            return Results.Json(new Overview(AirlineTitle, stats, ranks, hubs, types));
        }
    }

    /// <summary>Every pilot, by callsign, with the name each chose to show.</summary>
    public IResult AirlinePilots()
    {
        lock (_gate)
            return Results.Json(new PilotList([.. _accounts.Where(a => a.Pilot != null).OrderBy(a => a.Pilot!.Callsign, StringComparer.Ordinal)
                .Select(a => new PilotRow(a.Pilot!.Id, a.Pilot.Callsign, ShownName(a)!, a.Pilot.Rank, a.Hub, a.Pilot.Hours))]));
    }

    /// <summary>The fleet: where each aircraft is based and stands, whether it is free, and its hours.</summary>
    public IResult AirlineFleet()
    {
        lock (_gate)
            return Results.Json(new FleetList([.. _fleet.Select(p =>
                new FleetRow(p.Registration, p.Name, p.Type, Types[p.Type].Name, p.Hub, p.At, p.Status, p.Hours))]));
    }

    /// <summary>The airline's regular routes.</summary>
    public IResult AirlineRoutes()
    {
        lock (_gate)
            return Results.Json(new RouteList([.. _routes.Select(r => new RouteRow(r.Flight, r.From, _airports[r.From].Info.Name,
                r.To, _airports[r.To].Info.Name, r.Type))]));
    }

    /// <summary>
    /// A pilot's record: rank, hub, where they are, hours and a logbook row for each finished flight,
    /// with the type ratings and their check rides. The rating is shown to others only when the
    /// pilot lets every pilot see it, the flights only when they don't hide them; the parts of the
    /// rating, the milestones, training and check rides only to the pilot.
    /// </summary>
    public IResult Pilot(Account asker, int id)
    {
        lock (_gate)
        {
            if (AccountOf(id) is not { Pilot: { } pilot } account)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "The website doesn't know that pilot.");
            var self = account == asker;
            var rank = RankIndex(pilot.Rank);
            // No next rank at the top, which the app reads as a null.
            var next = rank + 1 < Ranks.Length ? new NextRank(Ranks[rank + 1].Name, Ranks[rank + 1].MinHours) : null;
            var unlocked = Unlocked(pilot).Select(t => new TypeRow(t, Types[t].Name, Types[t].Group)).ToList();
            var flown = Logged(account);
            var graded = flown.Select(f => (Flight: f, Report: ReportOf(f))).ToList();
            var logbook = self || !account.Settings.FlightsHidden
                ? graded.Select(g =>
                {
                    var (departure, arrival) = Punctuality(g.Flight);
                    return g.Flight.Log! with { Grade = g.Report.Grade?.Letter, DepartureMinutes = departure, ArrivalMinutes = arrival };
                }).ToList()
                : [];
            var rated = RatedTypes(account);
            var (rating, breakdown) = RatingOf(graded.Where(g => g.Flight.Result!.Status == "accepted").Select(g => g.Report).ToList());
            var (freeLogbook, freeHours) = FreeSharedOf(account);
            return Results.Json(new PilotRecord(pilot.Id, pilot.Callsign, self ? pilot.Name : ShownName(account)!, self, pilot.Rank,
                account.Hub, pilot.At, pilot.Hours, next!, unlocked, logbook,
                Rated: [.. Types.Values.Where(t => rated.Contains(t.Code)).Select(t => new TypeRow(t.Code, t.Name, t.Group))],
                Training: self ? TrainingOf(account, rated) : null,
                CheckRides: self ? CheckRidesOf(flown) : null,
                Rating: self || account.Settings.RatingShown == "pilots" ? rating : null,
                Breakdown: self ? breakdown : null,
                Milestones: self ? MilestonesOf(flown) : null,
                FreeLogbook: freeLogbook, FreeHours: freeHours));
        }
    }

    // The account's finished airline flights, newest first.
    private List<Flight> Logged(Account a)
        => [.. _flights.Values.Where(f => f.Account == a && f.Log != null).OrderByDescending(f => f.Id)];

    /// <summary>The types the pilot is rated on (Site.Dispatch.cs keeps them).</summary>
    private static HashSet<string> RatedTypes(Account a) => a.TypeRatings;

    // What the pilot needs next for each type: "rated", a check ride their rank allows, or a higher rank.
    private List<TrainingRow> TrainingOf(Account a, HashSet<string> rated)
    {
        var allowed = Unlocked(a.Pilot!).ToHashSet();
        return [.. Types.Values.Select(t => rated.Contains(t.Code) ? new TrainingRow(t.Code, t.Name, t.Group, "rated", "", "", "")
            : allowed.Contains(t.Code) ? new TrainingRow(t.Code, t.Name, t.Group, "check", CheckLimits, "", "")
            : new TrainingRow(t.Code, t.Name, t.Group, "rank", "", "", ""))];
    }

    // The check rides among the flights: passed once staff (or the finish) accepted them.
    private static List<CheckRideRow> CheckRidesOf(List<Flight> flown)
        => [.. flown.Where(f => f.Booking.Kind == "check").Select(f => new CheckRideRow(f.Id, f.Log!.FlownOn, f.Booking.Type,
            f.Log.LandingFpm, f.Result!.Status, f.Result.Check?.Result ?? (f.Result.Status == "accepted" ? "passed" : null),
            f.Result.Check?.Failures ?? [], ""))];

    // The overall rating and its parts over the accepted flights' grades; nulls before the first.
    private static (PilotRating?, List<RatingPart>?) RatingOf(List<FlightReportInfo> reports)
    {
        var grades = reports.Select(r => r.Grade).OfType<FlightGrade>().ToList();
        if (grades.Count == 0) return (null, null);
        var score = (int)Math.Round(grades.Average(g => g.Score));
        var parts = new List<RatingPart>();
        foreach (var (key, label) in Parts)
        {
            var scores = grades.Select(g => key switch
            {
                "airmanship" => g.AirmanshipScore,
                "procedures" => g.ProcedureScore,
                "punctuality" => g.PunctualityScore,
                _ => g.PassengerScore,
            }).OfType<int>().ToList();
            if (scores.Count == 0) continue;
            var part = (int)Math.Round(scores.Average());
            parts.Add(new RatingPart(key, label, Letter(part), part, scores.Count));
        }
        return (new PilotRating(Letter(score), score, grades.Count), parts);
    }

    // The milestones, each earned on the date of the first flight that reached it.
    private List<MilestoneRow> MilestonesOf(List<Flight> flown)
    {
        var oldest = flown.AsEnumerable().Reverse().ToList();
        string? First(Func<Flight, bool> reached) => oldest.FirstOrDefault(reached) is { } f
            ? DateTime.ParseExact(f.Log!.FlownOn, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("d MMM yyyy", CultureInfo.InvariantCulture)
            : null;
        return
        [
            new("first_flight", "First flight", "Finish your first airline flight.", First(_ => true)!),
            new("smooth", "Feather touch", "Land at 100 fpm or less.", First(f => f.Log!.LandingFpm is <= 100)!),
            new("by_the_book", "By the book", "Keep every airline procedure on a flight.",
                First(f => ReportOf(f).Procedures is { } p && p.Checks.All(c => c.Ok))!),
            new("long_haul", "Long haul", "Fly a leg of more than 1,500 nm.",
                First(f => _airports.ContainsKey(f.Log!.To) && DistanceNm(f.Log.From, f.Log.To) > 1500)!),
            new("diversion", "Safe diversion", "Finish a flight at the airport you diverted to.", First(f => f.Log!.Diverted)!),
            new("ten_flights", "Ten flights", "Finish ten airline flights.", (oldest.Count >= 10 ? First(f => f == oldest[9]) : null)!),
        ];
    }

    /// <summary>The name the airline pages show for the account; null shows only the callsign.</summary>
    private static string? ShownName(Account a)
    {
        if (NameLocked(a)) return null;
        var parts = a.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return a.Settings.NameShown switch
        {
            "short" when parts.Length > 1 => $"{parts[0]} {parts[^1][0]}.",
            "callsign" => null,
            _ => a.Name,
        };
    }

    /// <summary>Whether only the callsign may show: for members under 18 and accounts with no date of birth.</summary>
    private static bool NameLocked(Account a)
        => !Born.TryGetValue(a.Id, out var born) || born.AddYears(18) > DateOnly.FromDateTime(DateTime.UtcNow);

    /// <summary>The hubs to join at and the rank a new pilot starts as.</summary>
    public IResult JoinForm(Account a)
    {
        lock (_gate) return Results.Json(new JoinInfo(HubChoices(), Ranks[0].Name, NameLocked(a)));
    }

    private List<HubChoice> HubChoices() => [.. Hubs.Select(h => new HubChoice(h.Id, h.Ident, _airports[h.Ident].Info.Name))];

    /// <summary>Makes the account a pilot of the first rank at the hub, with the next callsign.</summary>
    public IResult Join(Account a, int hubId)
    {
        lock (_gate)
        {
            if (a.Pilot != null)
                return TrackerSite.Fail(HttpStatusCode.Conflict, "already_joined", "You're already a pilot of the airline.");
            if (Hubs.FirstOrDefault(h => h.Id == hubId) is not { } hub)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", "Choose one of the airline's hubs.",
                    new() { ["hub_id"] = "Choose one of the airline's hubs." });
            var number = _accounts.Where(x => x.Pilot != null)
                .Select(x => int.TryParse(x.Pilot!.Callsign.AsSpan(3), CultureInfo.InvariantCulture, out var n) ? n : 0)
                .DefaultIfEmpty(0).Max() + 1;
            var callsign = "TVR" + number.ToString("000", CultureInfo.InvariantCulture);
            a.Pilot = new PilotInfo(a.Id, callsign, a.Name, Ranks[0].Name, hub.Ident, 0);
            a.Hub = hub.Ident;
            if (NameLocked(a)) a.Settings.NameShown = "callsign";
            Note(a, $"Welcome to {AirlineTitle}",
                $"You're {callsign}, a {Ranks[0].Name} based at {hub.Ident}. Your first flight in each type is its check ride.");
            return Results.Json(new JoinResult(a.Pilot.Id, callsign));
        }
    }

    /// <summary>The rank api/me offers once the hours reach it, and the senior goal of a captain's rank; null while there is neither.</summary>
    private Progression? ProgressionOf(Account a)
    {
        if (a.Pilot is not { } pilot) return null;
        var offer = Offer(pilot);
        var senior = a.Senior ? null : SeniorOf(pilot);
        if (offer == null && senior == null && !a.Senior) return null;
        return new Progression(offer, offer != null && a.DeclinedRank == offer.Name, senior, a.SeniorDeclined, a.Senior);
    }

    // The next rank, once the pilot has its hours; one step at a time.
    private static RankOffer? Offer(PilotInfo pilot)
    {
        var next = RankIndex(pilot.Rank) + 1;
        if (next >= Ranks.Length || pilot.Hours < Ranks[next].MinHours) return null;
        var group = Ranks.Take(next + 1).SelectMany(r => r.Types).Max(t => Types[t].Group);
        return new RankOffer(next + 1, Ranks[next].Name, group, Ranks[next].Captain);
    }

    // A captain's rank can be kept with the senior title at double its hours.
    private static SeniorGoal? SeniorOf(PilotInfo pilot)
    {
        var rank = Ranks[RankIndex(pilot.Rank)];
        if (!rank.Captain) return null;
        var hours = rank.MinHours * 2;
        return new SeniorGoal("Senior " + rank.Name, hours, rank.Name, pilot.Hours >= hours);
    }

    /// <summary>Answers the rank offer: up, stay, senior or senior_stay; 409 when there is nothing to answer.</summary>
    public IResult RankChoice(Account a, string choice)
    {
        lock (_gate)
        {
            if (a.Pilot is not { } pilot)
                return TrackerSite.Fail(HttpStatusCode.Conflict, "not_a_pilot", "Join the airline first.");
            var offer = Offer(pilot);
            var senior = a.Senior ? null : SeniorOf(pilot);
            switch (choice)
            {
                case "up" or "stay" when offer == null:
                    return TrackerSite.Fail(HttpStatusCode.Conflict, "no_offer", "There's no rank to move up to yet.");
                case "up":
                    a.Pilot = pilot with { Rank = offer.Name };
                    // Moving up ends the senior title and any answer given at the old rank.
                    (a.DeclinedRank, a.Senior, a.SeniorDeclined) = (null, false, false);
                    Note(a, $"You're now {offer.Name}", $"Your rank lets you fly Group {offer.Group} aircraft once you're rated on them.");
                    break;
                case "stay":
                    a.DeclinedRank = offer.Name;
                    break;
                case "senior" or "senior_stay" when senior is not { Reached: true }:
                    return TrackerSite.Fail(HttpStatusCode.Conflict, "no_offer", "You haven't reached the hours for the senior title.");
                case "senior":
                    a.Senior = true;
                    Note(a, $"You're now {senior.Title}", $"You've flown double the hours of {senior.MeasuredBy}.");
                    break;
                case "senior_stay":
                    a.SeniorDeclined = true;
                    break;
                default:
                    return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", "Choose up, stay, senior or senior_stay.");
            }
            return Results.NoContent();
        }
    }

    /// <summary>Whether the pilot hides their flights from others (a setting).</summary>
    private bool FlightsHiddenOf(Account a) => a.Settings.FlightsHidden;

    /// <summary>Whether the pilot takes co-pilot requests (a setting).</summary>
    private bool TakesCopilotRequests(Account a) => a.Settings.CopilotRequests;

    /// <summary>What of the pilot's profile co-pilots are shown (keys of CopilotShowChoices: group, grade, hours, flights).</summary>
    private List<string> CopilotShowsOf(Account a) => [.. a.Settings.CopilotShows];

    /// <summary>Whether the pilot's realism setting lets a happening of this area play.</summary>
    private bool HappeningsOn(Account a, string area) => a.Settings.RealismEvents switch
    {
        "none" => false,
        "no_failures" => !FailurePlan.Real.Keys.Any(k => k.Area == area),
        _ => true,
    };

    /// <summary>The account's settings with their choices, and the devices signed in to it.</summary>
    public IResult SettingsOf(Account a)
    {
        lock (_gate)
        {
            var s = a.Settings;
            var locked = NameLocked(a);
            var devices = _tokens.Values.Where(t => t.Account == a).OrderBy(t => t.Id)
                .Select(t => new DeviceRow(t.Id, t.Name, t.CreatedAt)).ToList();
            return Results.Json(new SettingsInfo(locked ? "callsign" : s.NameShown, locked, NameChoices(a),
                Hubs.FirstOrDefault(h => h.Ident == a.Hub)?.Id ?? 0, HubChoices(), devices, s.FlightsHidden, s.RatingShown,
                RatingChoices, s.CopilotRequests, [.. s.CopilotShows], CopilotShowChoices, s.RealismEvents, RealismChoices));
        }
    }

    // The ways the account's name can show, each labelled as it would read.
    private static List<NameChoice> NameChoices(Account a)
    {
        var parts = a.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var choices = new List<NameChoice> { new("full", a.Name) };
        if (parts.Length > 1) choices.Add(new("short", $"{parts[0]} {parts[^1][0]}."));
        choices.Add(new("callsign", "Only my callsign"));
        return choices;
    }

    /// <summary>
    /// Saves the settings, each checked against its choices and the hub against the hubs (422 with
    /// the field errors); a locked name stays as it is.
    /// </summary>
    public IResult SaveSettings(Account a, SettingsInfo body)
    {
        lock (_gate)
        {
            var errors = new Dictionary<string, string>();
            var locked = NameLocked(a);
            if (!locked && NameChoices(a).All(c => c.Key != body.NameShown)) errors["name_shown"] = "Choose how your name shows.";
            var hub = Hubs.FirstOrDefault(h => h.Id == body.HubId);
            // An account that hasn't joined has no home hub yet.
            if (hub == null && (a.Pilot != null || body.HubId != 0)) errors["hub_id"] = "Choose one of the airline's hubs.";
            if (RatingChoices.All(c => c.Key != body.RatingShown)) errors["rating_shown"] = "Choose who sees your rating.";
            var shows = body.CopilotShows ?? [];
            if (shows.Any(k => CopilotShowChoices.All(c => c.Key != k))) errors["copilot_shows"] = "Choose what your co-pilots can see.";
            if (RealismChoices.All(c => c.Key != body.RealismEvents)) errors["realism_events"] = "Choose which realism events you want.";
            if (errors.Count > 0)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", string.Join(" ", errors.Values), errors);

            var s = a.Settings;
            if (!locked) s.NameShown = body.NameShown;
            if (hub != null) a.Hub = hub.Ident;
            s.FlightsHidden = body.FlightsHidden;
            s.RatingShown = body.RatingShown;
            s.CopilotRequests = body.CopilotRequests;
            s.CopilotShows = [.. shows.Distinct()];
            s.RealismEvents = body.RealismEvents;
            return Results.NoContent();
        }
    }

    /// <summary>Signs one of the account's devices out: its token stops working.</summary>
    public IResult RemoveDevice(Account a, int id)
    {
        lock (_gate)
        {
            if (_tokens.FirstOrDefault(t => t.Value.Id == id && t.Value.Account == a) is not { Key: { } token })
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "That device isn't signed in to your account.");
            _tokens.Remove(token);
            return Results.NoContent();
        }
    }

    /// <summary>A checklist for each type the fleet flies, its items written "item...setting".</summary>
    public IResult Checklists()
    {
        lock (_gate)
            return Results.Json(new ChecklistList([.. Types.Values.Where(t => _fleet.Any(p => p.Type == t.Code))
                .Select(t => new ChecklistType(t.Code, t.Name, ChecklistOf(ChecklistSettings[t.Code])))]));
    }

    // The airline's checklist, with the type's own flaps and autobrake; the lights and signs are
    // the ones the tracker checks.
    private static List<ChecklistSection> ChecklistOf(TypeSettings t) =>
    [
        new("Before start", ["Parking brake...SET", "Doors...CLOSED", "Seat belt signs...ON", "Beacon...ON", "Navigation lights...ON"]),
        new("Before taxi", ["Flaps..." + t.TakeoffFlaps, "Autobrake..." + t.TakeoffAutobrake, "Flight controls...CHECKED", "Taxi light...ON"]),
        new("Before takeoff", ["Cabin...SECURE", "Transponder...TA/RA", "Strobes...ON", "Landing lights...ON"]),
        new("After takeoff", ["Landing gear...UP", "Flaps...UP", "Speed below 10,000 ft...250 KT"]),
        new("Approach", ["Altimeters...QNH SET", "Autobrake..." + t.LandingAutobrake, "Seat belt signs...ON", "Landing lights...ON"]),
        new("Landing", ["Cabin...SECURE", "Landing gear...DOWN", "Flaps..." + t.LandingFlaps, "Speed brake...ARMED"]),
        new("After landing", ["Strobes...OFF", "Flaps...UP", "Taxi speed...30 KT OR LESS"]),
        new("Parking", ["Parking brake...SET", "Engines...OFF", "Beacon...OFF", "Seat belt signs...OFF"]),
    ];

    /// <summary>A finished airline flight's report, worked out from what it recorded; 404 for another pilot's.</summary>
    public IResult FlightReport(Account a, int id)
    {
        lock (_gate)
        {
            if (!_flights.TryGetValue(id, out var flight) || flight.Account != a)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "The website doesn't know that flight.");
            if (flight.Result == null)
                return TrackerSite.Fail(HttpStatusCode.Conflict, "not_finished", "That flight hasn't finished, so it has no report.");
            return Results.Json(ReportOf(flight));
        }
    }

    // The report of a finished flight: its landing, procedures, passengers, happenings, how they
    // were handled, and the grade made of them.
    private FlightReportInfo ReportOf(Flight f)
    {
        var events = f.Events;
        var last = events.FindLastIndex(e => e.Kind == "landing");
        LandingDetail? landing = null;
        if (last >= 0)
        {
            // "ias gs bank pitch", with "-" for a reading the sim didn't give.
            var touch = events.Skip(last).FirstOrDefault(e => e.Kind == "touchdown")?.Value.Split(' ') ?? [];
            string? Field(int i) => i < touch.Length && touch[i] != "-" ? touch[i] : null;
            landing = new LandingDetail(int.Parse(events[last].Value, CultureInfo.InvariantCulture),
                Field(0) is { } ias ? int.Parse(ias, CultureInfo.InvariantCulture) : null,
                Field(1) is { } gs ? int.Parse(gs, CultureInfo.InvariantCulture) : null,
                Field(2) is { } bank ? double.Parse(bank, CultureInfo.InvariantCulture) : null,
                Field(3) is { } pitch ? double.Parse(pitch, CultureInfo.InvariantCulture) : null,
                events.Skip(last).Count(e => e.Kind == "bounce"));
        }

        var procedures = ProceduresOf(f);
        var passengers = f.Booking.Kind is "check" or "ferry" || !events.Any(e => e.Kind == "pax_read") ? null : PassengersOf(f);
        var happenings = f.Happenings.Select(h => new HappeningRow(h.Value.Area, h.Value.Stage, h.Key, MomentAt(f, h.Key)))
            .OrderBy(h => h.At, StringComparer.Ordinal).ToList();
        var handling = HandlingOf(f);

        FlightGrade? grade = null;
        if (landing != null)
        {
            // Past 150 fpm each 8 fpm costs a point, and each bounce ten.
            var landingScore = Math.Clamp(100 - Math.Max(0, landing.Fpm!.Value - 150) / 8 - 10 * landing.Bounces, 0, 100);
            var airmanship = events.Any(e => e.Kind == "crash") ? 0 : Math.Clamp(landingScore
                - 10 * events.Count(e => e.Kind == "overspeed") - 15 * events.Count(e => e.Kind == "stall")
                - handling.Sum(h => h.Lost), 0, 100);
            // An event beyond a hint, or one on the ground or at an airport, excuses the timing.
            var excused = happenings.Any(h => h.Stage != "hint" || h.Area is "ground" or "airport");
            var (departure, arrival) = Punctuality(f);
            int?[] sides = excused ? [] : [departure, arrival];
            var timed = sides.OfType<int>().Select(m => Math.Clamp(100 - 2 * Math.Max(0, Math.Abs(m) - 5), 0, 100)).ToList();
            int? punctuality = timed.Count == 0 ? null : (int)Math.Round(timed.Average());
            int?[] shares = [airmanship, procedures?.Score, punctuality, passengers?.Score];
            var score = (int)Math.Round(shares.OfType<int>().Average());
            grade = new FlightGrade(score, Letter(score), landingScore, procedures?.Score, airmanship, punctuality, passengers?.Score);
        }
        return new FlightReportInfo(landing!, procedures!, grade, passengers, f.DiversionFuelCause, happenings.Count == 0 ? null : happenings,
            handling.Count == 0 ? null : handling);
    }

    // Each check the flight read, kept unless a miss was noted; null when the add-on read none.
    private static ProcedureResult? ProceduresOf(Flight f)
    {
        if (!f.Events.Any(e => e.Kind == "proc_read")) return null;
        // The tracker's own checks, the cabin's once it has passengers and ATC's once it talked.
        var keys = ProcedureLabels.Keys.Where(k => k switch
        {
            "cabin_secure" => f.Events.Any(e => e.Kind == "cabin_read"),
            "atc_level" or "atc_restriction" => f.Events.Any(e => e.Kind == "atc_read"),
            _ => true,
        }).ToList();
        var missed = f.Events.Where(e => e.Kind == "proc_miss").Select(e => e.Value).ToHashSet();
        keys.AddRange(missed.Where(m => !keys.Contains(m)));
        var checks = keys.Select(k => new ProcedureCheck(ProcedureLabels.GetValueOrDefault(k, k), !missed.Contains(k))).ToList();
        return new ProcedureResult((int)Math.Round(100.0 * checks.Count(c => c.Ok) / checks.Count), checks);
    }

    // The passengers' view, from the Core's cabin hearing the flight's events again as it did on board.
    private static PassengerResult PassengersOf(Flight f)
    {
        var b = f.Booking;
        var date = DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeSeconds(f.Events[0].At).UtcDateTime);
        var cabin = new CabinDirector(new CabinFlight(b.Flight, b.Type, b.Destination, b.Plan?.Passengers ?? 150, 60, date));
        foreach (var e in f.Events) cabin.Heard(e.Kind, e.Value, e.At);
        var landing = f.Events.LastOrDefault(e => e.Kind == "landing")?.Value;
        string Detail(string key)
        {
            if (key == "landing") return landing + " fpm";
            var times = f.Events.Count(e => e.Kind == key);
            return times > 1 ? times.ToString(CultureInfo.InvariantCulture) + " times" : "";
        }
        var factors = cabin.State.Lost.Where(l => l.Value > 0).Select(l => new PassengerFactor(FactorLabels.GetValueOrDefault(l.Key, l.Key),
                Detail(l.Key), (int)Math.Round(l.Value)))
            .Concat(cabin.State.Won.Where(w => w.Value > 0).Select(w => new PassengerFactor(FactorLabels.GetValueOrDefault(w.Key, w.Key),
                Detail(w.Key), -(int)Math.Round(w.Value))))
            .Where(x => x.Lost != 0).ToList();
        return new PassengerResult(cabin.Mood, factors);
    }

    // How each happening that mattered was handled, from what the flight recorded after it.
    private static List<EventHandling> HandlingOf(Flight f)
    {
        var result = new List<EventHandling>();
        foreach (var h in f.Happenings.Values.Where(h => h.Stage == "matters"))
        {
            if (!HandlingNeeds.TryGetValue(h.Area, out var needs))
            {
                result.Add(new EventHandling(h.Area, "unjudged", [], [], 0));
                continue;
            }
            bool Done(string need) => need switch
            {
                "emergency" => f.Events.Any(e => e.Kind == "atc_emergency" && e.Value is "mayday" or "pan"
                    || e.Kind == "squawk" && e.Value == "7700"),
                "divert" => f.Booking.DivertedTo != null || f.Events.Any(e => e.Kind == "atc_divert")
                    || f.Result?.Arrived == f.Booking.From,
                _ => f.Events.Any(e => e.Kind == "squawk" && e.Value == "7600"),
            };
            var did = needs.Where(Done).Select(n => HandlingWords[n].Did).ToList();
            var missed = needs.Where(n => !Done(n)).Select(n => HandlingWords[n].Missed).ToList();
            result.Add(new EventHandling(h.Area, missed.Count == 0 ? "good" : "poor", did, missed, HandlingLost * missed.Count));
        }
        return result;
    }

    // When a moment came, from the first point of its phase (the moments of HappeningMoments); "" when unknown.
    private static string MomentAt(Flight f, string moment)
    {
        var points = f.Points.Values;
        long? First(string phase, int minAlt = int.MinValue) => points.FirstOrDefault(p => p.Phase == phase && p.Alt >= minAlt)?.At;
        var at = moment switch
        {
            "preflight" => points.FirstOrDefault()?.At,
            "pushback" => First("taxiout"),
            "departure" => f.Events.FirstOrDefault(e => e.Kind == "takeoff")?.At ?? First("climb"),
            "climb" => First("climb", 10000),
            "cruise" => First("cruise") + 300,
            "cruise2" => First("cruise") + 1500,
            "descent" => First("descent"),
            "approach" => First("approach"),
            _ => null,
        };
        return at is { } t
            ? DateTimeOffset.FromUnixTimeSeconds(t).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) : "";
    }

    // Minutes off and on block against the booked times (late positive); nulls where either is missing.
    private static (int? Departure, int? Arrival) Punctuality(Flight f)
    {
        int? Off(string kind, string booked)
        {
            if (booked == "" || f.Events.FirstOrDefault(e => e.Kind == kind) is not { } e) return null;
            var at = DateTimeOffset.FromUnixTimeSeconds(e.At).UtcDateTime;
            return AlertRules.ParseDue(booked, at) is { } due ? (int)Math.Round((at - due).TotalMinutes) : null;
        }
        return (Off("off_block", f.Booking.DepartsUtc), Off("on_block", f.Booking.ArrivesUtc));
    }

    // The letter of a score out of 100.
    private static string Letter(int score) => score switch
    {
        >= 95 => "A+",
        >= 85 => "A",
        >= 75 => "B",
        >= 65 => "C",
        >= 50 => "D",
        _ => "F",
    };
}
