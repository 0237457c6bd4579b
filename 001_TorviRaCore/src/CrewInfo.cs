/*
 * Declares immutable positional records for crew, invite, presence, flight-start and check-result
 * data, with CrewInfo grouping the other crew types.
 */
using System.Collections.Generic;

namespace TorviRa.Core
{
    public sealed record CrewInviteIn(int Id, string Callsign, string Mode, string Flight, string From, string To, string Type, string DepartsUtc, List<CrewAircraft> Aircraft);
    /// <summary>
    /// Callers may omit CanShareCockpit, which then defaults to false; record equality compares
    /// each List field by reference, not by contents.
    /// </summary>
    public sealed record CrewInfo(bool CanReceive, List<CoPilotRow> Copilots, List<CrewRequest> RequestsIn, List<string> RequestsOut, CrewBooking Booking, string InviteProblem, List<CrewInviteOut> InvitesOut, List<CrewInviteIn> InvitesIn, CrewSeat Seat, bool CanShareCockpit = false);
    public sealed record CrewPresence(bool Seat, bool Live);
    public sealed record FlightStart(int FlightId, int NextSeq);
    public sealed record CheckOutcome(string Result, List<string> Failures, string Type);
}
