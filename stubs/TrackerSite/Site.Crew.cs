// The tracker site's stand-in: co-pilots, their requests and invites, the seat in another pilot's
// flight, and the shared radio.
using System.Globalization;
using System.Net;
using TorviRa.Core;
using TorviRa.Core.Atc;

namespace TorviRa.Stubs;

internal sealed partial class Site
{
    internal sealed partial class Account
    {
        // The pilots this one flies with; a pair is held on both sides.
        public readonly HashSet<Account> Copilots = [];
    }

    internal sealed partial class Flight
    {
        // The channel the flight's radio is on, its crew state and where it last said it was, from
        // its last api/radio.
        public string? Channel;
        public CrewState? Crew;
        public RadioPosition? Position;
        // Calls from the co-pilot seat, waiting for the captain's next api/radio.
        public readonly List<Heard> CrewCalls = [];
    }

    /// <summary>A pilot's request to fly with another, until it is answered.</summary>
    internal sealed record CrewAsk(int Id, Account From, Account To);

    /// <summary>
    /// An invite to a booking: a seat in the inviter's cockpit ("shared") or the same leg in an
    /// aircraft of one's own ("formation"). Status is pending, accepted, declined or ended.
    /// </summary>
    internal sealed class CrewInvite
    {
        public required int Id;
        public required Account From, To;
        public required Booking Booking;
        public required string Mode;
        public string Status = "pending";
        // Where the seat last said it was (api/crew/presence), and when.
        public (double Lat, double Lon, DateTimeOffset At)? Presence;
    }

    /// <summary>One thing said on the shared radio board, by a flight on a channel.</summary>
    internal sealed record BoardLine(long Id, Flight Flight, string Channel, string Speaker, int Station, string Name, string Text);

    private readonly List<CrewAsk> _asks = [];
    private readonly List<CrewInvite> _invites = [];
    private readonly List<BoardLine> _board = [];
    private int _askIds, _inviteIds;

    private sealed record InviteBody(int PilotId, string Mode);
    private sealed record InviteAnswerBody(bool Accept, int AircraftId);
    private sealed record RequestBody(string Callsign);
    private sealed record RequestAnswerBody(bool Accept);
    private sealed record PresenceBody(double Lat, double Lon);
    private sealed record RadioBody(int FlightId, bool Free, string? Channel, long After, List<RadioOut>? Calls,
        RadioPosition? Position, CrewState? Crew);
    private sealed record SeatRadioBody(long After, Heard? Call, string? Said);

    public void MapCrew(RouteGroupBuilder api)
    {
        api.MapGet("/crew", (HttpContext http) => Crew(Who(http)));
        api.MapPost("/crew/invites", (InviteBody body, HttpContext http) => Invite(Who(http), body.PilotId, body.Mode));
        api.MapPost("/crew/invites/{id:int}/answer", (int id, InviteAnswerBody body, HttpContext http) =>
            AnswerInvite(Who(http), id, body.Accept, body.AircraftId));
        api.MapDelete("/crew/invites/{id:int}", (int id, HttpContext http) => EndInvite(Who(http), id));
        api.MapPost("/crew/requests", (RequestBody body, HttpContext http) => Ask(Who(http), body.Callsign));
        api.MapPost("/crew/requests/{id:int}/answer", (int id, RequestAnswerBody body, HttpContext http) =>
            AnswerAsk(Who(http), id, body.Accept));
        api.MapDelete("/crew/copilots/{id:int}", (int id, HttpContext http) => Unpair(Who(http), id));
        api.MapGet("/crew/copilots/{id:int}", (int id, HttpContext http) => Profile(Who(http), id));
        api.MapPost("/crew/presence", (PresenceBody body, HttpContext http) => Presence(Who(http), body.Lat, body.Lon));
        api.MapPost("/radio", (RadioBody body, HttpContext http) =>
            Radio(Who(http), body.Free, body.FlightId, body.Channel, body.After, body.Calls ?? [], body.Position, body.Crew));
        api.MapPost("/crew/{seat:int}/radio", (int seat, SeatRadioBody body, HttpContext http) =>
            SeatRadio(Who(http), seat, body.After, body.Call, body.Said));
    }

    /// <summary>The co-pilot seat api/me shows; null when the pilot has none.</summary>
    private CrewSeat? SeatOf(Account a)
    {
        if (HeldSeat(a) is not { } seat) return null;
        var b = seat.Booking;
        return new CrewSeat(seat.Id, seat.From.Pilot!.Callsign, b.Flight, b.From, b.Destination, b.TypeName, Tracking(b) != null);
    }

    /// <summary>How many co-pilot requests and invites wait for the pilot's answer.</summary>
    private int CrewWaiting(Account a)
        => _asks.Count(r => r.To == a) + _invites.Count(i => i.To == a && Open(i) && i.Status == "pending");

    /// <summary>The co-pilots page: the pairs, requests, the booking's invites, invites in and the seat held.</summary>
    public IResult Crew(Account a)
    {
        lock (_gate)
        {
            if (NotJoined(a) is { } refused) return refused;
            var b = a.Booking;
            var copilots = a.Copilots.OrderBy(c => c.Pilot!.Callsign, StringComparer.Ordinal)
                .Select(c => new CoPilotRow(c.Pilot!.Id, c.Pilot.Callsign, c.Pilot.Name)).ToList();
            var invitesOut = b == null ? [] : _invites.Where(i => i.From == a && i.Booking == b && Open(i))
                .Select(i => new CrewInviteOut(i.Id, i.To.Pilot!.Id, i.To.Pilot.Callsign, i.Mode, i.Status)).ToList();
            var invitesIn = _invites.Where(i => i.To == a && Open(i) && i.Status == "pending")
                .Select(i => new CrewInviteIn(i.Id, i.From.Pilot!.Callsign, i.Mode, i.Booking.Flight, i.Booking.From,
                    i.Booking.Destination, i.Booking.Type, i.Booking.DepartsUtc,
                    i.Mode == "formation" ? AircraftFor(a, i.Booking) : [])).ToList();
            // The records declare these non-null; the app reads a null as none.
            return Results.Json(new CrewInfo(TakesCopilotRequests(a), copilots,
                [.. _asks.Where(r => r.To == a).Select(r => new CrewRequest(r.Id, r.From.Pilot!.Callsign))],
                [.. _asks.Where(r => r.From == a).Select(r => r.To.Pilot!.Callsign)],
                b == null ? null! : new CrewBooking(b.Flight, b.From, b.Destination, b.Type), b == null ? null! : InviteProblem(b)!,
                invitesOut, invitesIn, SeatOf(a)!, CanShareCockpit(a)));
        }
    }

    /// <summary>Invites a co-pilot to the pilot's booking, into the cockpit or alongside.</summary>
    public IResult Invite(Account a, int pilotId, string mode)
    {
        lock (_gate)
        {
            if (NotJoined(a) is { } refused) return refused;
            if (a.Booking is not { } b)
                return TrackerSite.Fail(HttpStatusCode.Conflict, "no_booking", "Book a flight in Dispatch before you invite anyone.");
            if (mode is not ("shared" or "formation"))
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", "Choose a shared cockpit or flying alongside.",
                    new() { ["mode"] = "Choose shared or formation." });
            if (InviteProblem(b) is { } problem) return TrackerSite.Fail(HttpStatusCode.Conflict, "no_invites", problem);
            if (AccountOf(pilotId) is not { } other || !a.Copilots.Contains(other))
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "That pilot isn't one of your co-pilots.");
            if (mode == "shared" && !CanShareCockpit(a))
                return TrackerSite.Fail(HttpStatusCode.Forbidden, "not_captain", "Only Captains can invite a co-pilot to share their cockpit.");
            var open = _invites.Where(i => i.Booking == b && Open(i)).ToList();
            if (open.Any(i => i.To == other))
                return TrackerSite.Fail(HttpStatusCode.Conflict, "already_invited", $"{other.Pilot!.Callsign} is already invited to this flight.");
            // A shared cockpit has one seat for a co-pilot.
            if (mode == "shared" && open.Any(i => i.Mode == "shared"))
                return TrackerSite.Fail(HttpStatusCode.Conflict, "seat_taken", "Your cockpit's co-pilot seat is already offered to someone.");
            _invites.Add(new CrewInvite { Id = ++_inviteIds, From = a, To = other, Booking = b, Mode = mode });
            return Results.NoContent();
        }
    }

    /// <summary>Accepts or declines an invite: a seat in the inviter's cockpit, or the same leg booked in an aircraft of one's own.</summary>
    public IResult AnswerInvite(Account a, int id, bool accept, int aircraftId)
    {
        lock (_gate)
        {
            if (NotJoined(a) is { } refused) return refused;
            if (_invites.FirstOrDefault(i => i.Id == id && i.To == a && i.Status == "pending") is not { } invite)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "That invite isn't waiting for you.");
            if (!Open(invite))
                return TrackerSite.Fail(HttpStatusCode.Conflict, "invite_ended", "That flight isn't booked any more.");
            if (!accept)
            {
                invite.Status = "declined";
                return Results.NoContent();
            }
            var b = invite.Booking;
            if (a.Pilot!.At != b.From)
                return TrackerSite.Fail(HttpStatusCode.Conflict, "wrong_airport", $"You need to be at {b.From} to join that flight.");
            if (invite.Mode == "shared")
            {
                if (HeldSeat(a) != null)
                    return TrackerSite.Fail(HttpStatusCode.Conflict, "seat_held", "You already have a seat in another pilot's cockpit. Leave it first.");
                invite.Status = "accepted";
                b.SharedCockpit = true;
                return Results.NoContent();
            }
            if (a.Booking != null)
                return TrackerSite.Fail(HttpStatusCode.Conflict, "booked", "You already have a booking. Cancel it in Dispatch first, then accept.");
            if (AircraftFor(a, b).FirstOrDefault(p => p.Id == aircraftId) == null)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", $"Choose an aircraft at {b.From} that you're rated on.",
                    new() { ["aircraft_id"] = "That aircraft isn't available to you here." });
            // The same leg at the same times, under the pilot's own callsign so the two flights
            // aren't mistaken for one on the radio.
            var own = NewBooking(a, _fleet.Single(p => p.Id == aircraftId), b.Destination, null);
            own.DepartsUtc = b.DepartsUtc;
            own.ArrivesUtc = b.ArrivesUtc;
            a.Booking = own;
            invite.Status = "accepted";
            return Results.NoContent();
        }
    }

    /// <summary>Either side ends an invite: the inviter calls it off, or the invitee leaves the seat.</summary>
    public IResult EndInvite(Account a, int id)
    {
        lock (_gate)
        {
            if (_invites.FirstOrDefault(i => i.Id == id && (i.From == a || i.To == a) && Open(i)) is not { } invite)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "That invite has already ended.");
            End(invite);
            return Results.NoContent();
        }
    }

    /// <summary>Asks another pilot, by callsign, to become a co-pilot.</summary>
    public IResult Ask(Account a, string callsign)
    {
        lock (_gate)
        {
            if (NotJoined(a) is { } refused) return refused;
            callsign = (callsign ?? "").Trim().ToUpperInvariant();
            if (callsign == "")
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", "Enter their callsign.",
                    new() { ["callsign"] = "Enter their callsign." });
            if (_accounts.FirstOrDefault(o => o.Pilot?.Callsign == callsign) is not { } other)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", $"No pilot has the callsign {callsign}.");
            if (other == a)
                return TrackerSite.Fail(HttpStatusCode.UnprocessableEntity, "invalid", "That's your own callsign.",
                    new() { ["callsign"] = "That's your own callsign." });
            if (a.Copilots.Contains(other))
                return TrackerSite.Fail(HttpStatusCode.Conflict, "already_paired", $"{callsign} is already one of your co-pilots.");
            if (_asks.Any(r => r.From == a && r.To == other))
                return TrackerSite.Fail(HttpStatusCode.Conflict, "already_asked", $"You've already asked {callsign}.");
            if (_asks.Any(r => r.From == other && r.To == a))
                return TrackerSite.Fail(HttpStatusCode.Conflict, "asked_you", $"{callsign} has already asked you. Accept their request above.");
            if (!TakesCopilotRequests(other))
                return TrackerSite.Fail(HttpStatusCode.Forbidden, "requests_off", $"{callsign} doesn't take co-pilot requests.");
            _asks.Add(new CrewAsk(++_askIds, a, other));
            return Results.NoContent();
        }
    }

    /// <summary>Answers a request: accepting pairs both pilots; declining drops it without telling the asker.</summary>
    public IResult AnswerAsk(Account a, int id, bool accept)
    {
        lock (_gate)
        {
            if (_asks.FirstOrDefault(r => r.Id == id && r.To == a) is not { } ask)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "That request isn't waiting for you.");
            _asks.Remove(ask);
            if (accept)
            {
                a.Copilots.Add(ask.From);
                ask.From.Copilots.Add(a);
            }
            return Results.NoContent();
        }
    }

    /// <summary>Unpairs two pilots, on both sides, and ends the invites between them.</summary>
    public IResult Unpair(Account a, int pilotId)
    {
        lock (_gate)
        {
            if (AccountOf(pilotId) is not { } other || !a.Copilots.Contains(other))
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "That pilot isn't one of your co-pilots.");
            a.Copilots.Remove(other);
            other.Copilots.Remove(a);
            foreach (var invite in _invites.Where(i => (i.From == a && i.To == other || i.From == other && i.To == a) && Open(i)))
                End(invite);
            return Results.NoContent();
        }
    }

    /// <summary>A co-pilot's profile, with only what they chose to show co-pilots.</summary>
    public IResult Profile(Account a, int pilotId)
    {
        lock (_gate)
        {
            if (AccountOf(pilotId) is not { Pilot: { } p } other || !a.Copilots.Contains(other))
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "That pilot isn't one of your co-pilots.");
            int? group = RankIndex(p.Rank) < 0 ? null : Unlocked(p).Max(t => Types[t].Group);
            var flights = Logged(other).Take(5)
                .Select(f => new CoPilotFlight(f.Log!.FlownOn, f.Log.Flight, f.Log.From, f.Log.To, f.Log.Type, f.Log.Minutes)).ToList();
            // The overall grade is the pilot's rating over their accepted flights; none before the first.
            var grade = RatingOf([.. Logged(other).Where(f => f.Result!.Status == "accepted").Select(ReportOf)]).Item1?.Letter;
            // The name, rank and where they are always show to a co-pilot; the rest as the other pilot chose.
            return Results.Json(new CoPilotProfile(p.Id, p.Callsign, p.Name, p.Rank, Shows(other, "group") ? group : null,
                Shows(other, "grade") ? grade! : null!, Shows(other, "hours") ? p.Hours : null, p.At,
                Shows(other, "flights") ? flights : null!));
        }
    }

    /// <summary>The seat phones in from the co-pilot's sim: whether a shared seat is held, and whether its flight is live.</summary>
    public IResult Presence(Account a, double lat, double lon)
    {
        lock (_gate)
        {
            if (HeldSeat(a) is not { } seat) return Results.Json(new CrewPresence(false, false));
            seat.Presence = (lat, lon, DateTimeOffset.UtcNow);
            return Results.Json(new CrewPresence(true, Tracking(seat.Booking) != null));
        }
    }

    /// <summary>
    /// A flight's exchange with the shared radio board: its calls go on the board, its crew state
    /// and position are kept, and it hears what other flights said on its channel since the cursor,
    /// the traffic, and the calls its co-pilot seat made.
    /// </summary>
    public IResult Radio(Account a, bool free, int flightId, string? channel, long after, List<RadioOut> calls,
        RadioPosition? position, CrewState? crew)
    {
        lock (_gate)
        {
            if (Open(a, free, flightId, out var flight) is { } refused) return refused;
            foreach (var call in calls)
                _board.Add(new BoardLine(LastLine + 1, flight, call.Channel, call.Speaker, call.Station, call.StationName, call.Text));
            // With ATC voices off the channel comes as null; the seat still hears what the calls were made on.
            flight.Channel = channel ?? calls.LastOrDefault()?.Channel ?? flight.Channel;
            flight.Crew = crew ?? flight.Crew;
            flight.Position = position ?? flight.Position;
            var heard = channel == null ? [] : HeardAfter(after, channel, l => l.Flight != flight);
            var traffic = _flights.Values.Concat(_freeFlights.Values).Where(f => f != flight && f.Status == "flying")
                .Select(TrafficOf).OfType<TrafficInfo>().ToList();
            var crewCalls = flight.CrewCalls.ToList();
            flight.CrewCalls.Clear();
            // A co-pilot in the seat gets their answers sooner.
            var interval = SeatOn(flight.Booking) ? 2 : 4;
            return Results.Json(new RadioReply(LastLine, interval, heard, traffic, crewCalls));
        }
    }

    /// <summary>
    /// The co-pilot seat's exchange with the captain's radio: its call waits for the captain's next
    /// exchange, and it hears what was said on the captain's channel since the cursor.
    /// </summary>
    public IResult SeatRadio(Account a, int seatId, long after, Heard? call, string? said)
    {
        lock (_gate)
        {
            if (HeldSeat(a) is not { } seat || seat.Id != seatId)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "no_seat", "You're not in that co-pilot seat.");
            var b = seat.Booking;
            var flight = Tracking(b);
            if (call != null)
            {
                if (flight == null)
                    return TrackerSite.Fail(HttpStatusCode.Conflict, "not_live", "The captain isn't tracking the flight yet.");
                flight.CrewCalls.Add(said is { Length: > 0 } ? call with { Text = said } : call);
            }
            // The seat's own calls come back as the captain's crew lines; it said them itself.
            var heard = flight?.Channel is { } channel ? HeardAfter(after, channel, l => !(l.Flight == flight && l.Speaker == "crew")) : [];
            return Results.Json(new CrewRadioReply(flight != null, flight?.Id ?? 0, b.Flight, flight?.Crew, LastLine,
                flight != null ? 2 : 5, heard));
        }
    }

    // The cursor: the id of the last line on the board, 0 while it is empty.
    private long LastLine => _board.Count == 0 ? 0 : _board[^1].Id;

    // What was said on the channel after the cursor. A cursor below 0 is a radio just switched on:
    // it hears from now, not the board's past.
    private List<RadioIn> HeardAfter(long after, string channel, Func<BoardLine, bool> keep)
        => after < 0 ? [] : [.. _board.Where(l => l.Id > after && l.Channel == channel && keep(l))
            .Select(l => new RadioIn(l.Id, RadioId(l.Flight), l.Speaker, l.Station, l.Name, l.Text))];

    // A flight as the app's controller numbers it: a free flight's id is moved past the airline's.
    private static int RadioId(Flight f) => f.Free ? 1_000_000_000 + f.Id : f.Id;

    // Another flight as traffic, from the position its radio last gave, else its last tracked
    // point; null before it has either.
    private static TrafficInfo? TrafficOf(Flight f)
    {
        var (from, to) = (f.Booking.From, f.Booking.Destination);
        if (f.Position is { } p)
            return new TrafficInfo(RadioId(f), f.Booking.Flight, p.Lat, p.Lon, p.Alt, p.Gs, p.Heading, p.Ground, from, to, p.Runway ?? "");
        if (f.Points.Values.LastOrDefault() is { } last)
            return new TrafficInfo(RadioId(f), f.Booking.Flight, last.Lat, last.Lon, last.Alt, last.Gs, last.Hdg,
                last.Phase is "preflight" or "taxiout" or "taxiin" or "parked", from, to, "", VerticalFpm: last.Vs);
        return null;
    }

    // The flight of the booking while it is being tracked; null otherwise.
    private Flight? Tracking(Booking b)
        => b.FlightId is { } id && (b.IsFree ? _freeFlights : _flights).TryGetValue(id, out var f) && f.Status == "flying" ? f : null;

    // Whether an invite still stands: waiting or accepted, and its booking still the inviter's
    // (once flown or dropped, the invite ends with it).
    private bool Open(CrewInvite i)
    {
        if (i.Status is "pending" or "accepted" && i.From.Booking != i.Booking) i.Status = "ended";
        return i.Status is "pending" or "accepted";
    }

    // Ends an invite; a held seat is left, so the captain flies without a co-pilot again.
    private static void End(CrewInvite i)
    {
        if (i.Mode == "shared" && i.Status == "accepted") i.Booking.SharedCockpit = false;
        i.Status = "ended";
    }

    // The shared-cockpit seat the pilot holds in another pilot's booking.
    private CrewInvite? HeldSeat(Account a) => _invites.FirstOrDefault(i => i.To == a && i.Mode == "shared" && Open(i) && i.Status == "accepted");

    /// <summary>
    /// After the captain's finish, the co-pilot in the seat gets the same hours once the flight is
    /// accepted, if their app was aboard (it has sent its presence from the seat).
    /// </summary>
    private void CrewFlown(Flight flight, int activeSeconds)
    {
        if (flight.Result?.Status != "accepted") return;
        foreach (var seat in _invites.Where(i => i.Booking == flight.Booking && i.Mode == "shared" && i.Status == "accepted"
            && i.Presence != null && i.To.Pilot != null))
            seat.To.Pilot = seat.To.Pilot! with { Hours = Math.Round(seat.To.Pilot.Hours + activeSeconds / 3600.0, 1) };
    }

    // Whether a co-pilot holds a seat in the booking's cockpit.
    private bool SeatOn(Booking b) => _invites.Any(i => i.Booking == b && i.Mode == "shared" && Open(i) && i.Status == "accepted");

    // A captain's rank may share the cockpit.
    private static bool CanShareCockpit(Account a) => a.Pilot is { } p && Ranks.FirstOrDefault(r => r.Name == p.Rank)?.Captain == true;

    // Why no one can be invited to the booking; null when they can.
    private static string? InviteProblem(Booking b) => b.Kind switch
    {
        "check" => "Check rides are flown solo, so no one can be invited to this one.",
        "free" => "Free flights are flown on your own, so no one can be invited to one.",
        _ => null,
    };

    // The fleet aircraft the pilot could fly the booking's leg in: standing free at its departure,
    // of a type the pilot's rank unlocks and the pilot is rated on, and only when the pilot is there too.
    private List<CrewAircraft> AircraftFor(Account a, Booking b)
    {
        if (a.Pilot is not { } p || p.At != b.From) return [];
        return [.. _fleet.Where(pl => pl.At == b.From && pl.Status == "available" && Unlocked(p).Contains(pl.Type) && Rated(a, pl.Type))
            .Select(pl => new CrewAircraft(pl.Id, pl.Registration, pl.Type))];
    }

    // Whether the pilot shows co-pilots this part of their profile (a setting's key).
    private bool Shows(Account a, string key) => CopilotShowsOf(a).Contains(key, StringComparer.Ordinal);

    private static IResult? NotJoined(Account a) => a.Pilot == null
        ? TrackerSite.Fail(HttpStatusCode.Forbidden, "not_joined", "Join the airline first to fly with co-pilots.")
        : null;
}
