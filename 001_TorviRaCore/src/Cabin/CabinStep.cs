namespace TorviRa.Core.Cabin;

// Where the pilot is in the cabin exchange.
public enum CabinStep
{
    /// <summary>
    /// Declared in the order a flight passes through them, with Done last.
    /// </summary>
    Boarding,
    BoardingComplete,
    SafetyDemo,
    SecureForTakeoff,
    Climbing,
    Service,
    Cruise,
    Descent,
    SecureForLanding,
    Landed,
    Deboarding,
    Done,
}
