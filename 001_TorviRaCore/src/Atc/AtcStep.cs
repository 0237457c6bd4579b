/*
 * Seven ordered steps, valued 0 to 6, from clearance needed to done.
 */
namespace TorviRa.Core.Atc;

public enum AtcStep
{
    NeedClearance,
    Cleared,
    PushApproved,
    TaxiCleared,
    TakeoffCleared,
    Airborne,
    Done,
}
