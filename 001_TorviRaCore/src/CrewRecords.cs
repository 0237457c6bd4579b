namespace TorviRa.Core;

/// <summary>
/// CrewWing-side twins of <see cref="AircraftInfo"/>, <see cref="AircraftRequest"/> and
/// <see cref="FlightBooking"/>: the aircraft-selection dialog's corner boxes get the
/// opposite airline's flights and Q400s (the first CrewWing workflow step, gated on the
/// EEO client's own addon connection).
///
/// ha-eewing's `seatStore` keys on invite + flight + seat (`stableId` =
/// `inviteId:flightId:flight:from-to:seatType` / `inviteId:flightId:crew`), so the catalogue
/// rows carry both the flight number (round-trip legs share one) and the seat position.
/// </summary>

/// <summary>
/// One crew/jumpseat invite, enriched with the ha-eewing seat store
/// (`state.crewwing.seats.<instanceId>`) and booking catalog
/// (`state.crewwing.bookings.<instanceId>`) — only rows currently on offer to this pilot.
/// `InviteId` is CrewWing's invite row id; `Pic` the host captain (`from_pilot_id_callsign`);
/// `Flight` stays as-is ("WTF 106"), `From`/`To` IATA; `Type` is `"crew"` or
/// `"jumpseat-cockpit"`; `Flying` marks the seat the host staffed — the host's paired leg.
/// </summary>
public sealed record CrewSeat(int InviteId, string Pic, string Flight, string From, string To, string Type, bool Flying);

/// <summary>
/// The EEO client's own callsign in the build the TorviRa addon is loaded in (`crew_callsign` /
/// `crew_id`) — the first CrewWing workflow step (it gates the dialog's remote boxes; surfaced over
/// the phpVMS bridge push as `game.EeoId`). The host roster obfuscates EEO callsigns and EEO's
/// traffic JSON carries none, so `Id` is the reliable join key against ha-eewing's generator
/// `flight_ownership` sensor.
/// </summary>
public sealed record CoPilotRow(int Id, string Callsign, string Name);

/// <summary>
/// One pending crew/jumpseat join request on ha-eewing's dispatch (`…_crewing_requests`):
/// another EEO client (`Id` = that pilot's `crew_id`, `Callsign` = what they show as their own)
/// wants a seat with this pilot — the invite-from-request flow. Rows live only while the helicopter
/// seats one; empty otherwise.
/// </summary>
public sealed record CrewRequest(int Id, string Callsign);

/// <summary>
/// The helicopter's current (or next) crew/jumpseat booking on ha-eewing's dispatch
/// (`…_crewing_booking`) — a single sensor; `Flight` empty when there's no booking to show.
/// `From` the departure, `To` the positioning arrival.
/// </summary>
public sealed record CrewBooking(string Flight, string From, string To, string Type);

/// <summary>
/// One crew/jumpseat welcome invite this pilot has sent on another EEO client's crewing
/// dispatch: `Id` = the dispatch-local invite row id (used to revoke a pending welcome
/// invite via ha-eewing's `invite_revoke` service), `PilotId`/`Callsign` = the pilot it's
/// for, `Mode` = "crew" or "jumpseat-cockpit", `Status` = pending/accepted/declined/revoked.
/// Rows only appear while the dispatch is showing a crew seat helicopter; empty otherwise.
/// Populated by the out_invites stream sensor (remote-CrewWing dispatch side).
/// </summary>
public sealed record CrewInviteOut(int Id, int PilotId, string Callsign, string Mode, string Status);

/// <summary>One aircraft in the host fleet (`state.fleet.aircraft`): host row id, registration, ICAO type.</summary>
public sealed record CrewAircraft(int Id, string Registration, string Type);
