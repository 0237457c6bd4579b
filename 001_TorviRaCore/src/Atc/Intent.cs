/*
 * Categories a pilot transmission can be sorted into, covering acknowledgements, requests,
 * check-ins and emergency calls.
 */
namespace TorviRa.Core.Atc;

// What a pilot transmission was classified as.
public enum Intent
{
    /// <summary>
    /// Declared first, so it is value 0 and the default for an unset Intent.
    /// </summary>
    Unknown,
    Readback,
    Wilco,
    Roger,
    Unable,
    Standby,
    Negative,
    Affirm,
    SayAgain,
    RequestClearance,
    RequestPushStart,
    RequestTaxi,
    ReadyForDeparture,
    RequestHigher,
    RequestLower,
    RequestDirect,
    CheckIn,
    Mayday,
    Pan,
    RadioCheck,
    RequestVectors,
    CancelEmergency,
    RequestReturn,
    RequestDiversion,
    RequestNearest,
    RequestOptions,
    RequestHolding,
    ReadyToContinue,
    ContinueToDestination,
}
