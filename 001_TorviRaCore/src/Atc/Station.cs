namespace TorviRa.Core.Atc;

// The station the pilot is talking to right now.
public enum Station
{
    /// <summary>
    /// Declared in the order a flight meets the stations; Done comes after the last.
    /// </summary>
    Delivery,
    Ground,
    Tower,
    Departure,
    Centre,
    Approach,
    ArrivalTower,
    ArrivalGround,
    Done,
}
