// Stand-in for the tracker website, which cannot be reached from here: an in-memory ASP.NET
// minimal API holding one pilot, one booking and a few airports. It answers what the app's
// TrackerApi asks to sign in (device code start, poll, sign-out, and the page where the pilot
// approves or refuses the code), /api/me, a flight's start, record, finish and abandon, its
// happenings, alternate and diversion, the pilot's record, the live flights, notifications,
// airports, weather and the overlay permission, working its answers out from what it holds and is
// sent. It listens on 127.0.0.1 only: `dotnet run --project stubs/TrackerSite [port] [--no-overlay]`
// (5080 by default; --no-overlay bars the pilot's stream overlay).
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using TorviRa.Core;
using TorviRa.Core.Atc;
using TorviRa.Core.Events;

namespace TorviRa.Stubs;

/// <summary>The tracker site's stand-in.</summary>
public static class TrackerSite
{
    /// <summary>
    /// Serves on 127.0.0.1 at the port given, else at 5080, the app's default site; "--no-overlay"
    /// has the pilot barred from the stream overlay.
    /// </summary>
    public static void Main(string[] args)
        => Build(args.FirstOrDefault(a => !a.StartsWith('-')) is { } port ? int.Parse(port, CultureInfo.InvariantCulture) : 5080,
            overlayBarred: args.Contains("--no-overlay")).Run();

    /// <summary>The site on 127.0.0.1 at the port (0 for any free one), ready to start.</summary>
    public static WebApplication Build(int port, bool overlayBarred = false)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port.ToString(CultureInfo.InvariantCulture)}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = TrackerApi.Json.PropertyNamingPolicy);
        var app = builder.Build();
        var site = new Site(overlayBarred);

        // Sign-in, before any token exists.
        app.MapPost("/api/auth/device", (DeviceBody body, HttpContext http) => site.StartSignIn(body.DeviceName, Base(http)));
        app.MapPost("/api/auth/token", (TokenBody body) => site.Poll(body.DeviceCode));
        app.MapGet("/device", (string code) => Results.Content(ApprovePage(code), "text/html"));
        app.MapPost("/device", async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            return site.Answer(form["code"].ToString(), form["answer"] == "approve");
        });

        // Everything else needs a token the site gave.
        var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && site.SignedIn(header[7..])
                ? await next(context)
                : Fail(HttpStatusCode.Unauthorized, "unauthorized", "Sign in again.");
        });
        api.MapPost("/auth/sign-out", (HttpContext http) => site.SignOut(http.Request.Headers.Authorization.ToString()[7..]));
        api.MapGet("/me", (HttpContext http) => site.Me(Base(http)));
        api.MapPost("/flights", (StartBody body) => site.Start(body.BookingId, body.Sim, body.Title));
        api.MapPost("/flights/{id:int}/record", (int id, RecordBody body) => site.Record(id, body.Points, body.Events));
        api.MapPost("/flights/{id:int}/finish", (int id, FinishBody body) => site.Finish(id, body.ActiveSeconds));
        api.MapPost("/flights/{id:int}/abandon", (int id) => site.Abandon(id));
        api.MapPost("/flights/{id:int}/happening", (int id, MomentBody body) => site.Happen(id, body.Moment));
        api.MapPost("/flights/{id:int}/alternate", (int id, IdentBody body) => site.Alternate(id, body.Ident));
        api.MapPost("/flights/{id:int}/divert", (int id, DivertBody body) => site.Divert(id, body.Ident, body.Reason));
        api.MapDelete("/flights/{id:int}/divert", (int id) => site.CancelDiversion(id));
        api.MapGet("/airline/pilots/{id:int}", (int id) => site.Pilot(id));
        api.MapGet("/airline/live", () => site.Live());
        api.MapGet("/notifications", () => site.Notifications());
        api.MapPost("/notifications/read", () => site.ReadNotifications());
        api.MapGet("/airports/near", (double lat, double lon, int? min_runway_ft, string? name) =>
            site.Near(lat, lon, min_runway_ft ?? 0, name));
        api.MapGet("/airports/{ident}", (string ident) => site.Airport(ident));
        api.MapGet("/weather/{ident}", (string ident) => site.Weather(ident, DateTimeOffset.UtcNow));
        api.MapGet("/overlay", () => site.Overlay());
        return app;
    }

    private sealed record DeviceBody(string DeviceName);
    private sealed record TokenBody(string DeviceCode);
    private sealed record StartBody(int BookingId, string? Sim, string? Title);
    private sealed record RecordBody(List<PointRecord> Points, List<EventRecord> Events);
    private sealed record FinishBody(int ActiveSeconds, int? FuelUsedLb, string? AtcModel);
    private sealed record MomentBody(string Moment);
    private sealed record IdentBody(string Ident);
    private sealed record DivertBody(string Ident, string Reason);

    private static string Base(HttpContext http) => $"{http.Request.Scheme}://{http.Request.Host}/";

    /// <summary>The error body the app reads: a code, a sentence and the field errors.</summary>
    internal static IResult Fail(HttpStatusCode status, string error, string message)
        => Results.Json(new { error, message, errors = new Dictionary<string, string>() }, statusCode: (int)status);

    // The page the verify link opens, where the pilot approves or refuses this device.
    private static string ApprovePage(string code)
    {
        var safe = WebUtility.HtmlEncode(code);
        return $"""
            <!doctype html><title>Sign in the tracker</title>
            <p>Sign in the tracker with the code {safe}?</p>
            <form method="post" action="/device"><input type="hidden" name="code" value="{safe}">
            <button name="answer" value="approve">Approve</button> <button name="answer" value="refuse">Refuse</button></form>
            """;
    }
}

/// <summary>What the stand-in holds: one pilot, their booking, flights, notifications, devices and airports.</summary>
internal sealed class Site(bool overlayBarred)
{
    private sealed class Device
    {
        public required string Code, UserCode, Name;
        public required DateTimeOffset Expires;
        public string State = "pending";
    }

    private sealed class Flight
    {
        public required int Id, BookingId;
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

    private sealed record Booking(int Id, string Flight, string From, string To, string Aircraft, string Type, string TypeName)
    {
        public string Status = "booked";
        public int? FlightId;
        public string Alternate = "";
        // Where a diversion sends the flight instead of To, and the reason given; null while none.
        public string? DivertedTo;
        public string DivertReason = "";

        /// <summary>Where the flight is going now, which the finish is checked against.</summary>
        public string Destination => DivertedTo ?? To;
    }

    // The airline's ranks, lowest first, with the hours each needs and the types it unlocks.
    private static readonly (string Name, int MinHours, TypeRow[] Types)[] Ranks =
    [
        ("Second Officer", 0, [new("A320", "Airbus A320")]),
        ("First Officer", 10, [new("B738", "Boeing 737-800")]),
        ("Captain", 50, [new("A333", "Airbus A330-300")]),
    ];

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

    // Wind, visibility, temperatures and pressure the weather is made from.
    private sealed record Wx(int WindFrom, int WindKt, int Temp, int Dew, int Qnh);

    private readonly object _gate = new();
    private readonly List<Device> _devices = [];
    private readonly HashSet<string> _tokens = [];
    private readonly Dictionary<int, Flight> _flights = [];
    private PilotInfo _pilot = new(1, "TVR001", "Alex Pilot", "First Officer", "EGLL", 12.5);
    private Booking? _booking = new(1, "TVR101", "EGLL", "EGPH", "G-TVRA", "A320", "Airbus A320");
    // What the site keeps of the pilot beyond PilotInfo: the home hub, and whether staff have
    // barred them from showing the tracker as a stream overlay.
    private readonly string _hub = "EGLL";
    private readonly bool _overlayBarred = overlayBarred;
    private readonly List<NotificationRow> _notes = [];
    private readonly Dictionary<string, (AirportInfo Info, Wx Wx)> _airports = new[]
    {
        (new AirportInfo("EGLL", "London Heathrow", "GB", 51.4706, -0.461941, 83,
            [new("09L/27R", 12799, false), new("09R/27L", 12008, false)],
            Frequencies("128.075", "121.980", "121.900", "118.500", "134.975", "119.725", "127.425")),
            new Wx(250, 12, 14, 8, 1016)),
        (new AirportInfo("EGPH", "Edinburgh", "GB", 55.9500, -3.372500, 136,
            [new("06/24", 8386, false)],
            Frequencies("131.355", "121.755", "121.755", "118.705", "121.205", "121.205", "124.830")),
            new Wx(240, 16, 11, 6, 1012)),
        (new AirportInfo("EGPF", "Glasgow", "GB", 55.8719, -4.433060, 26,
            [new("05/23", 8743, false)],
            Frequencies("129.580", "121.705", "121.705", "118.805", "119.100", "119.100", "124.830")),
            new Wx(230, 18, 11, 7, 1011)),
        (new AirportInfo("EGCC", "Manchester", "GB", 53.3537, -2.274950, 257,
            [new("05L/23R", 10000, false), new("05R/23L", 10007, false)],
            Frequencies("128.175", "121.700", "121.850", "118.625", "118.575", "118.575", "133.800")),
            new Wx(260, 10, 13, 9, 1014)),
    }.ToDictionary(a => a.Item1.Ident, a => (a.Item1, a.Item2));

    private static Dictionary<string, string> Frequencies(string atis, string delivery, string ground, string tower,
        string departure, string approach, string centre)
        => new()
        {
            ["atis"] = atis, ["delivery"] = delivery, ["ground"] = ground, ["tower"] = tower,
            ["departure"] = departure, ["approach"] = approach, ["centre"] = centre,
        };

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

    public IResult Answer(string userCode, bool approve)
    {
        lock (_gate)
        {
            var device = _devices.FirstOrDefault(d => d.UserCode == userCode && d.State == "pending");
            if (device == null) return Results.Content("<p>That code isn't waiting any more.</p>", "text/html", statusCode: 404);
            device.State = approve ? "approved" : "refused";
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
            // A code gives one token only.
            device.State = "used";
            var token = Random(24);
            _tokens.Add(token);
            return Results.Json(new SignInResult(token));
        }
    }

    public bool SignedIn(string token) { lock (_gate) return _tokens.Contains(token); }

    public IResult SignOut(string token) { lock (_gate) _tokens.Remove(token); return Results.NoContent(); }

    public IResult Me(string server)
    {
        lock (_gate)
            return Results.Json(new MeInfo(_pilot, _booking is { } b ? Info(b) : null, server, _notes.Count(n => !n.Read)));
    }

    // The booking as the app reads it, its distance and times worked out from the airports.
    private BookingInfo Info(Booking b)
    {
        var (from, to) = (_airports[b.From].Info, _airports[b.Destination].Info);
        var nm = (int)Math.Round(Geo.Distance(from.Latitude, from.Longitude, to.Latitude, to.Longitude));
        var next = b.FlightId is { } id && _flights[id].Points.Count > 0 ? _flights[id].Points.Keys.Max() + 1 : 0;
        // SimBrief's planner filled in from the booking, as the app fills it in for a free flight.
        var simbrief = "https://dispatch.simbrief.com/options/custom?orig=" + Uri.EscapeDataString(b.From)
            + "&dest=" + Uri.EscapeDataString(b.Destination) + "&type=" + Uri.EscapeDataString(b.Type);
        return new BookingInfo(b.Id, b.Flight, from.Ident, from.Name, to.Ident, to.Name, b.Aircraft, b.Type, b.TypeName,
            nm, 20 + nm * 60 / 420, b.Status, b.FlightId, next, simbrief,
            ToLat: to.Latitude, ToLon: to.Longitude, ToElevationFt: to.ElevationFt, Alternate: b.Alternate,
            DivertedFrom: b.DivertedTo == null ? "" : b.To, DivertReason: b.DivertReason, DivertReasons: Reasons);
    }

    /// <summary>The pilot's record: rank, hub, where they are, hours and a logbook row for each finished flight.</summary>
    public IResult Pilot(int id)
    {
        lock (_gate)
        {
            if (id != _pilot.Id) return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "The website doesn't know that pilot.");
            var rank = Array.FindIndex(Ranks, r => r.Name == _pilot.Rank);
            // No next rank at the top, which the app reads as a null.
            var next = rank + 1 < Ranks.Length ? new NextRank(Ranks[rank + 1].Name, Ranks[rank + 1].MinHours) : null;
            var unlocked = Ranks.Take(rank + 1).SelectMany(r => r.Types).ToList();
            var logbook = _flights.Values.Where(f => f.Log != null).OrderByDescending(f => f.Id).Select(f => f.Log!).ToList();
            return Results.Json(new PilotRecord(_pilot.Id, _pilot.Callsign, _pilot.Name, true, _pilot.Rank, _hub, _pilot.At,
                _pilot.Hours, next!, unlocked, logbook));
        }
    }

    /// <summary>The flights being tracked, each where its last point put it.</summary>
    public IResult Live()
    {
        lock (_gate)
        {
            var live = new List<LiveFlight>();
            if (_booking is { FlightId: { } id } b && _flights[id].Status == "flying")
            {
                var last = _flights[id].Points.Values.LastOrDefault();
                live.Add(new LiveFlight(id, b.Flight, _pilot.Name, b.From, b.Destination, b.Aircraft, last?.Alt ?? 0, last?.Gs ?? 0,
                    last?.Phase ?? FlightPhase.Preflight.ToString().ToLowerInvariant()));
            }
            return Results.Json(new LiveMap(live));
        }
    }

    /// <summary>The pilot's notifications, newest first.</summary>
    public IResult Notifications()
    {
        lock (_gate) return Results.Json(new NotificationList([.. _notes.OrderByDescending(n => n.Id)]));
    }

    /// <summary>Marks every notification read.</summary>
    public IResult ReadNotifications()
    {
        lock (_gate)
        {
            for (var i = 0; i < _notes.Count; i++) _notes[i] = _notes[i] with { Read = true };
            return Results.NoContent();
        }
    }

    public IResult Start(int bookingId, string? sim, string? title)
    {
        lock (_gate)
        {
            if (_booking is not { } b || b.Id != bookingId)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "That booking isn't yours to fly.");
            // A booking already flying picks its flight up again after what the site holds.
            if (b.FlightId is { } id)
            {
                var held = _flights[id].Points;
                return Results.Json(new FlightStart(id, held.Count > 0 ? held.Keys.Max() + 1 : 0));
            }
            var flight = new Flight { Id = _flights.Count + 1, BookingId = b.Id };
            _flights[flight.Id] = flight;
            b.Status = "flying";
            b.FlightId = flight.Id;
            return Results.Json(new FlightStart(flight.Id, 0));
        }
    }

    // The flight if it may still take points: 404 if unknown, 409 once it has ended.
    private IResult? Open(int id, out Flight flight)
    {
        if (!_flights.TryGetValue(id, out var found))
        {
            flight = null!;
            return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "The website doesn't know that flight.");
        }
        flight = found;
        return flight.Status == "flying" ? null
            : TrackerSite.Fail(HttpStatusCode.Conflict, "flight_ended", "That flight has already ended on the website.");
    }

    public IResult Record(int id, List<PointRecord> points, List<EventRecord> events)
    {
        lock (_gate)
        {
            if (Open(id, out var flight) is { } refused) return refused;
            // Kept by seq, so a batch sent twice changes nothing.
            foreach (var p in points) flight.Points[p.Seq] = p;
            // An event sent again is the same record and is kept once; another with a seq already
            // held comes from a carried-on session and is an event of its own.
            foreach (var e in events)
                if (!flight.Events.Contains(e)) flight.Events.Add(e);
            return Results.NoContent();
        }
    }

    public IResult Finish(int id, int activeSeconds)
    {
        lock (_gate)
        {
            // Finishing twice gives the first answer again.
            if (_flights.GetValueOrDefault(id)?.Result is { } done) return Results.Json(done);
            if (Open(id, out var flight) is { } refused) return refused;
            var booking = _booking!;
            var last = flight.Points.Values.LastOrDefault();
            var arrived = last == null ? "" : _airports.Values
                .Where(a => Geo.Distance(last.Lat, last.Lon, a.Info.Latitude, a.Info.Longitude) < 5)
                .Select(a => a.Info.Ident).FirstOrDefault() ?? "";
            int? landing = flight.Events.LastOrDefault(e => e.Kind == "landing") is { } l
                ? int.Parse(l.Value, CultureInfo.InvariantCulture) : null;

            var problems = new List<string>();
            if (landing == null) problems.Add("No landing was recorded.");
            if (flight.Events.Any(e => e.Kind == "crash")) problems.Add("The aircraft crashed.");
            if (flight.Events.Any(e => e.Kind == "slew")) problems.Add("Slew was used.");
            var to = booking.Destination;
            if (arrived != to) problems.Add(arrived == "" ? "The flight didn't end at an airport." : $"The flight ended at {arrived}, not {to}.");

            _pilot = _pilot with { Hours = Math.Round(_pilot.Hours + activeSeconds / 3600.0, 1), At = arrived == "" ? _pilot.At : arrived };
            flight.Status = "finished";
            flight.Result = new FinishResult(problems.Count == 0 ? "accepted" : "pending", problems, _pilot.Rank,
                Arrived: arrived, Minutes: activeSeconds / 60, LandingFpm: landing);
            var now = DateTimeOffset.UtcNow;
            flight.Log = new LogbookRow(now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), booking.Flight, booking.From, to,
                booking.DivertedTo != null, booking.Type, activeSeconds / 60, landing, flight.Id,
                DivertReason: booking.DivertedTo == null ? null : booking.DivertReason);
            _notes.Add(new NotificationRow(_notes.Count + 1,
                problems.Count == 0 ? $"{booking.Flight} was accepted" : $"{booking.Flight} is waiting for staff",
                $"{booking.From} to {to}: " + (problems.Count == 0 ? "nothing to check." : string.Join(" ", problems)), now, false));
            _booking = null; // flown: the pilot books the next one
            return Results.Json(flight.Result);
        }
    }

    public IResult Abandon(int id)
    {
        lock (_gate)
        {
            if (Open(id, out var flight) is { } refused) return refused;
            flight.Status = "abandoned";
            if (_booking is { } b && b.Id == flight.BookingId)
            {
                b.Status = "booked";
                b.FlightId = null;
            }
            return Results.NoContent();
        }
    }

    /// <summary>What happens on board at a moment of the flight; no content when nothing does.</summary>
    public IResult Happen(int id, string moment)
    {
        lock (_gate)
        {
            if (Open(id, out var flight) is { } refused) return refused;
            if (flight.Happenings.TryGetValue(moment, out var told)) return Results.Json(new HappeningReply(told with { New = false }));
            // A flight plays the one area its id picks, at the moments of that area's stages; where
            // two stages share a moment the later one plays, as on the app's own demo flight.
            var area = Areas[flight.Id % Areas.Length];
            var (hint, occurrence, matters) = HappeningScript.Moments[area];
            var stage = moment == matters ? "matters" : moment == occurrence ? "occurrence" : moment == hint ? "hint" : null;
            if (stage == null) return Results.NoContent();
            var happening = flight.Happenings[moment] = new Happening(area, stage);
            return Results.Json(new HappeningReply(happening));
        }
    }

    /// <summary>Files the flight's alternate; an empty ident takes it off.</summary>
    public IResult Alternate(int id, string ident)
    {
        lock (_gate)
        {
            if (Open(id, out _) is { } refused) return refused;
            ident = ident.Trim().ToUpperInvariant();
            if (ident != "" && !_airports.ContainsKey(ident)) return Unknown(ident);
            _booking!.Alternate = ident;
            return Results.NoContent();
        }
    }

    /// <summary>Sends the flight to another airport for one of the reasons offered.</summary>
    public IResult Divert(int id, string ident, string reason)
    {
        lock (_gate)
        {
            if (Open(id, out _) is { } refused) return refused;
            var booking = _booking!;
            ident = ident.Trim().ToUpperInvariant();
            if (!_airports.ContainsKey(ident)) return Unknown(ident);
            if (ident == booking.To)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", $"{ident} is your booked destination.");
            if (Reasons.FirstOrDefault(r => r.Key == reason) is not { } chosen)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", "Choose a reason for the diversion.");
            booking.DivertedTo = ident;
            booking.DivertReason = chosen.Label;
            return Results.NoContent();
        }
    }

    /// <summary>Takes a diversion back: the flight goes to its booked destination again.</summary>
    public IResult CancelDiversion(int id)
    {
        lock (_gate)
        {
            if (Open(id, out _) is { } refused) return refused;
            var booking = _booking!;
            if (booking.DivertedTo == null)
                return TrackerSite.Fail(HttpStatusCode.Conflict, "not_diverted", "The flight isn't diverting.");
            booking.DivertedTo = null;
            booking.DivertReason = "";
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

    public IResult Overlay() => Results.Json(_overlayBarred
        ? new OverlayPermission(false, "Staff have turned off the stream overlay for your account.")
        : new OverlayPermission(true, ""));
}
