namespace TorviRa.Core.Cabin;

// A passenger's trait.
public enum Trait
{
    /// <summary>
    /// None is zero, so a passenger without a trait reads as None.
    /// </summary>
    None,
    Nervous,
    Family,
    Business,
    Connection,
    FrequentFlyer,
}
