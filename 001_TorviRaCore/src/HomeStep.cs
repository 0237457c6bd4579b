namespace TorviRa.Core;

// Where the pilot is on the home page's way from finding a flight to its review.
public enum HomeStep
{
    /// <summary>
    /// Declared in the order the pilot passes through these steps.
    /// </summary>
    FindFlight,
    PlanFlight,
    LoadSim,
    StartTracking,
    Tracking,
    AwaitingReview,
}
