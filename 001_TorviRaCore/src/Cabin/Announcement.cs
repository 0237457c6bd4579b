namespace TorviRa.Core.Cabin;

// The cabin announcements and calls between the flight deck and cabin crew.
public enum Announcement
{
    /// <summary>
    /// Roughly in flight order; the crew calls and emergency calls follow Arrival.
    /// </summary>
    Welcome,
    Delay,
    CrewDoorsArm,
    CrewSeatsTakeoff,
    AfterTakeoff,
    Cruise,
    Turbulence,
    Descent,
    CrewPrepareLanding,
    CrewSeatsLanding,
    GoAround,
    Arrival,
    CrewDoorsManual,
    CrewToFlightDeck,
    CrewEmergencyLanding,
    DoctorOnBoard,
    Disruptive,
    EmergencyLanding,
    Brace,
    Evacuate,
    RemainSeated,
}
