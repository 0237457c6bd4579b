namespace TorviRa.Core.Atc;

// Where a spoken reading landed.
public enum Outcome
{
    /// <summary>
    /// Accepted is zero, the value an unset Outcome holds.
    /// </summary>
    Accepted,
    Correct,
    ReadBackPlease,
    SayAgain,
    Unable,
    Standby,
    Negative,
}
