namespace TorviRa.Core;

// The stage of flight the pilot's own aircraft is in right now.
public enum FlightPhase
{
    /// <summary>
    /// Approach and GoAround come last, so ordering by value doesn't follow the flight.
    /// </summary>
    Preflight, TaxiOut, Takeoff, Climb, Cruise, Descent, Landing, TaxiIn, Parked, Approach, GoAround,
}
