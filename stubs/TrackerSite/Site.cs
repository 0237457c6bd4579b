// The tracker site's stand-in: the accounts and their sign-in, api/me, a flight's tracking (an
// airline flight's and a free flight's), the live flights, notifications, airports, weather and the
// overlay permission.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using TorviRa.Core;
using TorviRa.Core.Atc;
using TorviRa.Core.Events;

namespace TorviRa.Stubs;

/// <summary>
/// What the stand-in holds: the accounts with their pilots, bookings, flights, notifications and
/// devices, and the airline's fleet, routes and airports (Site.Data.cs). The other parts answer an
/// area each: the airline pages, join, rank, settings, checklists and a flight's report
/// (Site.Airline.cs), dispatch, bookings, the planner and a diversion's outcome (Site.Dispatch.cs),
/// schedules (Site.Schedule.cs), free flights (Site.Free.cs), downloads (Site.Downloads.cs),
/// co-pilots with the shared radio (Site.Crew.cs) and the map pages (Site.Maps.cs).
/// </summary>
internal sealed partial class Site
{
    internal sealed class Device
    {
        public required string Code, UserCode, Name;
        public required DateTimeOffset Expires;
        public string State = "pending";
        // The account the pilot approved the code as.
        public Account? Account;
    }

    /// <summary>A signed-in device: the token's account, and the name and time the devices list shows.</summary>
    internal sealed record Session(int Id, Account Account, string Name, DateTimeOffset CreatedAt);

    /// <summary>One account of the site; Pilot is null until it joins the airline.</summary>
    internal sealed partial class Account
    {
        public required int Id;
        public required string Name;
        public PilotInfo? Pilot;
        // The home hub's ident, "" until the account joins.
        public string Hub = "";
        public Booking? Booking;
        public readonly List<NotificationRow> Notes = [];
        // Whether staff have barred the pilot from showing the tracker as a stream overlay.
        public bool OverlayBarred;
    }

    internal sealed partial class Flight
    {
        public required int Id;
        public required Account Account;
        public required Booking Booking;
        public bool Free;
        public string Status = "flying";
        public readonly SortedDictionary<int, PointRecord> Points = [];
        // In the order they came: a carried-on session numbers its events from 0 again, so the
        // seq alone doesn't tell one event from another.
        public readonly List<EventRecord> Events = [];
        // What happened at each moment the app asked about.
        public readonly Dictionary<string, Happening> Happenings = [];
        public FinishResult? Result;
        public LogbookRow? Log;
    }

    /// <summary>A booked flight; a free flight's booking has Kind "free" and the free flight's id.</summary>
    internal sealed partial class Booking
    {
        public required int Id;
        public required string Flight, From, To, Aircraft, Type, TypeName;
        // The fleet aircraft it is flown in; null for a free flight's own aircraft.
        public int? AircraftId;
        public int? RouteId;
        // "normal", "check", "ferry" or "free".
        public string Kind = "normal";
        public string Status = "booked";
        public int? FlightId;
        public string Alternate = "";
        // Where a diversion sends the flight instead of To, and the reason given; null while none.
        public string? DivertedTo;
        public string DivertReason = "";
        public string DivertReasonKey = "";
        public PlanInfo? Plan;
        public string DepartsUtc = "", ArrivesUtc = "";
        public bool SharedCockpit;
        public string AirlineName = "", RadioName = "", Network = "offline";

        /// <summary>Where the flight is going now, which the finish is checked against.</summary>
        public string Destination => DivertedTo ?? To;

        public bool IsFree => Kind == "free";
    }

    /// <summary>
    /// A plan filed on the planner page (Site.Dispatch.cs) under an alias, for a booking ("bookings")
    /// or a free flight ("free") of that id.
    /// </summary>
    internal sealed record FiledPlan(string Alias, string Target, int TargetId, string From, string To, string Type,
        PlanInfo Plan, DateTimeOffset Filed);

    // The reasons a pilot may give for a diversion; the key is what the app sends back.
    private static readonly List<DivertReasonChoice> Reasons =
    [
        new("weather", "Weather at the destination"),
        new("medical", "A medical emergency on board"),
        new("technical", "A technical problem"),
        new("fuel", "Fuel running low"),
    ];

    // The areas a flight's happenings come from, in a fixed order so a flight always gets the same one.
    private static readonly string[] Areas = [.. HappeningScript.Moments.Keys.Order(StringComparer.Ordinal)];

    private readonly object _gate = new();
    private readonly List<Device> _devices = [];
    private readonly Dictionary<string, Session> _tokens = [];
    private int _sessionIds;
    private readonly List<Account> _accounts;
    // Airline flights and free flights, each by its own ids: a free flight's is its free flight's id.
    private readonly Dictionary<int, Flight> _flights = [], _freeFlights = [];
    private int _bookingIds = 1;
    private readonly List<FiledPlan> _plans = [];

    public Site(bool overlayBarred)
    {
        // TVR001 flies EGLL to EGPH; TVR002, a captain at the same hub, can take TVR001 into a
        // shared cockpit; the third account hasn't joined the airline.
        var first = new Account
        {
            Id = 1, Name = "Alex Pilot", Pilot = new(1, "TVR001", "Alex Pilot", "First Officer", "EGLL", 12.5), Hub = "EGLL",
            OverlayBarred = overlayBarred,
        };
        var second = new Account
        {
            Id = 2, Name = "Robin Captain", Pilot = new(2, "TVR002", "Robin Captain", "Captain", "EGLL", 64.0), Hub = "EGLL",
        };
        _accounts = [first, second, new Account { Id = 3, Name = "Sam Newcomer" }];
        // Their hours were flown in these types, each rated after its check ride.
        first.TypeRatings.Add("A320");
        second.TypeRatings.UnionWith(["A320", "B738"]);
        first.Booking = NewBooking(first, _fleet.Single(p => p.Registration == "G-TVRA"), "EGPH", _routes[0]);
        second.Booking = NewBooking(second, _fleet.Single(p => p.Registration == "G-TVRB"), "EGCC", _routes[2]);
    }

    /// <summary>
    /// A booking of a fleet aircraft from where it stands, which it reserves; the route gives the
    /// flight number, else the pilot's callsign does.
    /// </summary>
    private Booking NewBooking(Account account, Plane plane, string to, Route? route, string kind = "normal")
    {
        var type = Types[plane.Type];
        plane.Status = "booked";
        return new Booking
        {
            Id = _bookingIds++, Flight = route?.Flight ?? account.Pilot!.Callsign, From = plane.At, To = to,
            Aircraft = plane.Registration, Type = type.Code, TypeName = type.Name, AircraftId = plane.Id,
            RouteId = route?.Id, Kind = kind,
        };
    }

    /// <summary>The accounts the sign-in page offers, TVR001 first.</summary>
    public List<(int Id, string Label)> Accounts()
    {
        lock (_gate)
            return [.. _accounts.Select(a => (a.Id, a.Pilot is { } p ? $"{p.Callsign} {p.Name}" : $"{a.Name} (not joined)"))];
    }

    /// <summary>The account whose token the call carries; the endpoint filter has checked it.</summary>
    public Account Who(HttpContext http)
    {
        lock (_gate) return _tokens[http.Request.Headers.Authorization.ToString()[7..]].Account;
    }

    /// <summary>The account of the pilot with that id; null for none.</summary>
    private Account? AccountOf(int pilotId) => _accounts.FirstOrDefault(a => a.Pilot?.Id == pilotId);

    /// <summary>Adds a notification for the account.</summary>
    private static void Note(Account account, string title, string body)
        => account.Notes.Add(new NotificationRow(account.Notes.Count + 1, title, body, DateTimeOffset.UtcNow, false));

    private static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));

    public IResult StartSignIn(string name, string server)
    {
        lock (_gate)
        {
            // Eight letters the pilot can read off the screen, without ones that look alike.
            var letters = RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ", 8);
            var device = new Device
            {
                Code = Random(16), UserCode = letters[..4] + "-" + letters[4..], Name = name,
                Expires = DateTimeOffset.UtcNow.AddMinutes(10),
            };
            _devices.Add(device);
            return Results.Json(new SignInStart(device.Code, device.UserCode,
                server + "device?code=" + device.UserCode, 5, 600));
        }
    }

    public IResult Answer(string userCode, bool approve, int accountId)
    {
        lock (_gate)
        {
            var device = _devices.FirstOrDefault(d => d.UserCode == userCode && d.State == "pending");
            if (device == null) return Results.Content("<p>That code isn't waiting any more.</p>", "text/html", statusCode: 404);
            var account = _accounts.FirstOrDefault(a => a.Id == accountId);
            if (approve && account == null)
                return Results.Content("<p>There is no such account.</p>", "text/html", statusCode: 404);
            device.State = approve ? "approved" : "refused";
            device.Account = account;
            return Results.Content(approve ? "<p>The tracker is signed in.</p>" : "<p>Sign-in refused.</p>", "text/html");
        }
    }

    public IResult Poll(string code)
    {
        lock (_gate)
        {
            var device = _devices.FirstOrDefault(d => d.Code == code);
            if (device == null || device.Expires < DateTimeOffset.UtcNow || device.State == "used")
                return TrackerSite.Fail(HttpStatusCode.BadRequest, "expired_token", "That sign-in code has run out.");
            switch (device.State)
            {
                case "refused":
                    return TrackerSite.Fail(HttpStatusCode.BadRequest, "access_denied", "Sign-in was refused on the website.");
                case "pending":
                    return TrackerSite.Fail(HttpStatusCode.BadRequest, "authorization_pending", "Waiting for the pilot.");
            }
            // A code gives one token only, which acts for the account the code was approved as.
            device.State = "used";
            var token = Random(24);
            _tokens[token] = new Session(++_sessionIds, device.Account!, device.Name, DateTimeOffset.UtcNow);
            return Results.Json(new SignInResult(token));
        }
    }

    public bool SignedIn(string token) { lock (_gate) return _tokens.ContainsKey(token); }

    public IResult SignOut(string token) { lock (_gate) _tokens.Remove(token); return Results.NoContent(); }

    /// <summary>The account's pilot (null until it joins), booking and what waits for it.</summary>
    public IResult Me(Account a, string server)
    {
        lock (_gate)
            return Results.Json(new MeInfo((a.Pilot is { } p ? p with { Ratings = a.TypeRatings.Count } : null)!, a.Booking is { } b ? Info(b) : null, server, a.Notes.Count(n => !n.Read),
                SeatOf(a), CrewWaiting(a), ScheduleNow(a), DiversionOf(a), ProgressionOf(a), FreeHoursOf(a)));
    }

    // The booking as the app reads it, its distance and times worked out from the airports.
    private BookingInfo Info(Booking b)
    {
        var (from, to) = (_airports[b.From].Info, _airports[b.Destination].Info);
        var nm = DistanceNm(b.From, b.Destination);
        var flights = b.IsFree ? _freeFlights : _flights;
        var next = b.FlightId is { } id && flights[id].Points.Count > 0 ? flights[id].Points.Keys.Max() + 1 : 0;
        // SimBrief's planner filled in from the booking, as the app fills it in for a free flight.
        var simbrief = "https://dispatch.simbrief.com/options/custom?orig=" + Uri.EscapeDataString(b.From)
            + "&dest=" + Uri.EscapeDataString(b.Destination) + "&type=" + Uri.EscapeDataString(b.Type);
        return new BookingInfo(b.Id, b.Flight, from.Ident, from.Name, to.Ident, to.Name, b.Aircraft, b.Type, b.TypeName,
            nm, BlockMinutes(nm, b.Type), b.Status, b.FlightId, next, simbrief, b.Plan, Kind: b.Kind,
            ToLat: to.Latitude, ToLon: to.Longitude, ToElevationFt: to.ElevationFt, DepartsUtc: b.DepartsUtc,
            ArrivesUtc: b.ArrivesUtc, Alternate: b.Alternate, DivertedFrom: b.DivertedTo == null ? "" : b.To,
            DivertReason: b.DivertReason, DivertReasons: Reasons, SharedCockpit: b.SharedCockpit,
            AirlineName: b.AirlineName, RadioName: b.RadioName, Network: b.Network);
    }

    /// <summary>The flights being tracked, each where its last point put it.</summary>
    public IResult Live()
    {
        lock (_gate)
        {
            var live = new List<LiveFlight>();
            // A pilot who hides their flights from others isn't on the live map.
            foreach (var f in _flights.Values.Concat(_freeFlights.Values).Where(f => f.Status == "flying" && !FlightsHiddenOf(f.Account)))
            {
                var last = f.Points.Values.LastOrDefault();
                live.Add(new LiveFlight(f.Id, f.Booking.Flight, f.Account.Pilot!.Name, f.Booking.From, f.Booking.Destination,
                    f.Booking.Aircraft, last?.Alt ?? 0, last?.Gs ?? 0,
                    last?.Phase ?? FlightPhase.Preflight.ToString().ToLowerInvariant(), f.Free));
            }
            return Results.Json(new LiveMap(live));
        }
    }

    /// <summary>The account's notifications, newest first.</summary>
    public IResult Notifications(Account a)
    {
        lock (_gate) return Results.Json(new NotificationList([.. a.Notes.OrderByDescending(n => n.Id)]));
    }

    /// <summary>Marks every notification of the account read.</summary>
    public IResult ReadNotifications(Account a)
    {
        lock (_gate)
        {
            for (var i = 0; i < a.Notes.Count; i++) a.Notes[i] = a.Notes[i] with { Read = true };
            return Results.NoContent();
        }
    }

    public IResult Start(Account a, bool free, int bookingId)
    {
        lock (_gate)
        {
            if (a.Booking is not { } b || b.Id != bookingId || b.IsFree != free)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "That booking isn't yours to fly.");
            var flights = free ? _freeFlights : _flights;
            // A booking already flying picks its flight up again after what the site holds.
            if (b.FlightId is { } id)
            {
                var held = flights[id].Points;
                return Results.Json(new FlightStart(id, held.Count > 0 ? held.Keys.Max() + 1 : 0));
            }
            // A free flight is tracked under its own id; an airline flight gets the next one.
            var flight = new Flight { Id = free ? b.Id : _flights.Count + 1, Account = a, Booking = b, Free = free };
            flights[flight.Id] = flight;
            b.Status = "flying";
            b.FlightId = flight.Id;
            if (_fleet.FirstOrDefault(p => p.Id == b.AircraftId) is { } plane) plane.Status = "flying";
            return Results.Json(new FlightStart(flight.Id, 0));
        }
    }

    // The account's flight if it may still take points: 404 if unknown, 409 once it has ended.
    private IResult? Open(Account a, bool free, int id, out Flight flight)
    {
        if (!(free ? _freeFlights : _flights).TryGetValue(id, out var found) || found.Account != a)
        {
            flight = null!;
            return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "The website doesn't know that flight.");
        }
        flight = found;
        return flight.Status == "flying" ? null
            : TrackerSite.Fail(HttpStatusCode.Conflict, "flight_ended", "That flight has already ended on the website.");
    }

    public IResult Record(Account a, bool free, int id, List<PointRecord> points, List<EventRecord> events)
    {
        lock (_gate)
        {
            if (Open(a, free, id, out var flight) is { } refused) return refused;
            // Kept by seq, so a batch sent twice changes nothing.
            foreach (var p in points) flight.Points[p.Seq] = p;
            // An event sent again is the same record and is kept once; another with a seq already
            // held comes from a carried-on session and is an event of its own.
            foreach (var e in events)
                if (!flight.Events.Contains(e)) flight.Events.Add(e);
            return Results.NoContent();
        }
    }

    public IResult Finish(Account a, bool free, int id, int activeSeconds)
    {
        lock (_gate)
        {
            // Finishing twice gives the first answer again.
            if ((free ? _freeFlights : _flights).GetValueOrDefault(id) is { Account: var owner, Result: { } done } && owner == a)
                return Results.Json(done);
            if (Open(a, free, id, out var flight) is { } refused) return refused;
            var booking = flight.Booking;
            var last = flight.Points.Values.LastOrDefault();
            var arrived = last == null ? "" : _airports.Values
                .Where(ap => Geo.Distance(last.Lat, last.Lon, ap.Info.Latitude, ap.Info.Longitude) < 5)
                .Select(ap => ap.Info.Ident).FirstOrDefault() ?? "";
            int? landing = flight.Events.LastOrDefault(e => e.Kind == "landing") is { } l
                ? int.Parse(l.Value, CultureInfo.InvariantCulture) : null;
            flight.Status = "finished";
            a.Booking = null; // flown: the pilot books the next one
            if (free)
            {
                flight.Result = FinishFree(a, flight, arrived, landing, activeSeconds);
                return Results.Json(flight.Result);
            }

            var problems = new List<string>();
            if (landing == null) problems.Add("No landing was recorded.");
            if (flight.Events.Any(e => e.Kind == "crash")) problems.Add("The aircraft crashed.");
            if (flight.Events.Any(e => e.Kind == "slew")) problems.Add("Slew was used.");
            var to = booking.Destination;
            if (arrived != to) problems.Add(arrived == "" ? "The flight didn't end at an airport." : $"The flight ended at {arrived}, not {to}.");

            var pilot = a.Pilot!;
            var hours = Math.Round(pilot.Hours + activeSeconds / 3600.0, 1);
            // A rank is named only when this flight took the pilot past its hours.
            var reached = Ranks.LastOrDefault(r => r.MinHours > pilot.Hours && r.MinHours <= hours && RankIndex(r.Name) > RankIndex(pilot.Rank));
            a.Pilot = pilot with { Hours = hours, At = arrived == "" ? pilot.At : arrived };
            if (_fleet.FirstOrDefault(p => p.Id == booking.AircraftId) is { } plane)
            {
                plane.Status = "available";
                plane.Hours = Math.Round(plane.Hours + activeSeconds / 3600.0, 1);
                if (arrived != "") plane.At = arrived;
            }
            flight.Result = new FinishResult(problems.Count == 0 ? "accepted" : "pending", problems, reached?.Name!,
                Arrived: arrived, Minutes: activeSeconds / 60, LandingFpm: landing);
            var now = DateTimeOffset.UtcNow;
            flight.Log = new LogbookRow(now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), booking.Flight, booking.From, to,
                booking.DivertedTo != null, booking.Type, activeSeconds / 60, landing, flight.Id,
                DivertReason: booking.DivertedTo == null ? null : booking.DivertReason);
            Note(a, problems.Count == 0 ? $"{booking.Flight} was accepted" : $"{booking.Flight} is waiting for staff",
                $"{booking.From} to {to}: " + (problems.Count == 0 ? "nothing to check." : string.Join(" ", problems)));
            Flown(a, flight, arrived);
            ScheduleFlown(a, flight, arrived);
            CrewFlown(flight, activeSeconds);
            return Results.Json(flight.Result);
        }
    }

    public IResult Abandon(Account a, bool free, int id)
    {
        lock (_gate)
        {
            if (Open(a, free, id, out var flight) is { } refused) return refused;
            flight.Status = "abandoned";
            if (a.Booking is { } b && b == flight.Booking)
            {
                b.Status = "booked";
                b.FlightId = null;
                if (_fleet.FirstOrDefault(p => p.Id == b.AircraftId) is { } plane) plane.Status = "booked";
            }
            return Results.NoContent();
        }
    }

    /// <summary>What happens on board at a moment of the flight; no content when nothing does.</summary>
    public IResult Happen(Account a, bool free, int id, string moment)
    {
        lock (_gate)
        {
            if (Open(a, free, id, out var flight) is { } refused) return refused;
            if (flight.Happenings.TryGetValue(moment, out var told)) return Results.Json(new HappeningReply(told with { New = false }));
            // A flight plays the one area its id picks, at the moments of that area's stages; where
            // two stages share a moment the later one plays, as on the app's own demo flight.
            var area = Areas[flight.Id % Areas.Length];
            if (!HappeningsOn(a, area)) return Results.NoContent();
            var (hint, occurrence, matters) = HappeningScript.Moments[area];
            var stage = moment == matters ? "matters" : moment == occurrence ? "occurrence" : moment == hint ? "hint" : null;
            if (stage == null) return Results.NoContent();
            var happening = flight.Happenings[moment] = new Happening(area, stage);
            return Results.Json(new HappeningReply(happening));
        }
    }

    /// <summary>Files the flight's alternate; an empty ident takes it off.</summary>
    public IResult Alternate(Account a, int id, string ident)
    {
        lock (_gate)
        {
            if (Open(a, false, id, out var flight) is { } refused) return refused;
            ident = ident.Trim().ToUpperInvariant();
            if (ident != "" && !_airports.ContainsKey(ident)) return Unknown(ident);
            flight.Booking.Alternate = ident;
            return Results.NoContent();
        }
    }

    /// <summary>Sends the flight to another airport for one of the reasons offered.</summary>
    public IResult Divert(Account a, int id, string ident, string reason)
    {
        lock (_gate)
        {
            if (Open(a, false, id, out var flight) is { } refused) return refused;
            var booking = flight.Booking;
            ident = ident.Trim().ToUpperInvariant();
            if (!_airports.ContainsKey(ident)) return Unknown(ident);
            if (ident == booking.To)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", $"{ident} is your booked destination.");
            if (Reasons.FirstOrDefault(r => r.Key == reason) is not { } chosen)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", "Choose a reason for the diversion.");
            booking.DivertedTo = ident;
            booking.DivertReason = chosen.Label;
            booking.DivertReasonKey = chosen.Key;
            return Results.NoContent();
        }
    }

    /// <summary>Takes a diversion back: the flight goes to its booked destination again.</summary>
    public IResult CancelDiversion(Account a, int id)
    {
        lock (_gate)
        {
            if (Open(a, false, id, out var flight) is { } refused) return refused;
            var booking = flight.Booking;
            if (booking.DivertedTo == null)
                return TrackerSite.Fail(HttpStatusCode.Conflict, "not_diverted", "The flight isn't diverting.");
            booking.DivertedTo = null;
            booking.DivertReason = "";
            booking.DivertReasonKey = "";
            return Results.NoContent();
        }
    }

    private static IResult Unknown(string ident)
        => TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", $"The website doesn't know the airport {ident}.");

    public IResult Airport(string ident)
        => _airports.TryGetValue(ident.ToUpperInvariant(), out var a) ? Results.Json(a.Info)
            : TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", $"The website doesn't know the airport {ident}.");

    public IResult Near(double lat, double lon, int minRunwayFt, string? name)
        => Results.Json(new NearAirports(_airports.Values.Select(a => a.Info)
            .Where(a => a.Runways.Any(r => !r.Closed && r.LengthFt >= minRunwayFt))
            .Where(a => name == null || a.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
            .Select(a => new NearAirport(a.Ident, a.Name, a.Name,
                (int)Math.Round(Geo.Distance(lat, lon, a.Latitude, a.Longitude)), a.Runways.Max(r => r.LengthFt),
                a.Latitude, a.Longitude))
            .OrderBy(a => a.DistanceNm).Take(5).ToList()));

    // A METAR and TAF made from the airport's weather, observed on the last half hour.
    public IResult Weather(string ident, DateTimeOffset now)
    {
        if (!_airports.TryGetValue(ident.ToUpperInvariant(), out var a))
            return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", $"There is no weather for {ident}.");
        var (info, wx) = a;
        var observed = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, now.Minute < 30 ? 20 : 50, 0, TimeSpan.Zero);
        if (observed > now) observed = observed.AddMinutes(-30);
        var issued = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour / 6 * 6, 0, 0, TimeSpan.Zero);
        var until = issued.AddHours(24);
        var wind = $"{wx.WindFrom:000}{wx.WindKt:00}KT";
        var metar = string.Create(CultureInfo.InvariantCulture,
            $"{info.Ident} {observed:ddHHmm}Z {wind} 9999 FEW035 {wx.Temp:00}/{wx.Dew:00} Q{wx.Qnh}");
        var taf = string.Create(CultureInfo.InvariantCulture,
            $"TAF {info.Ident} {issued:ddHHmm}Z {issued:ddHH}/{until:ddHH} {wind} 9999 SCT035");
        return Results.Json(new WeatherReport(info.Ident, info.Name, metar, observed, taf, issued, until, false));
    }

    public IResult Overlay(Account a) => Results.Json(a.OverlayBarred
        ? new OverlayPermission(false, "Staff have turned off the stream overlay for your account.")
        : new OverlayPermission(true, ""));
}
