namespace TorviRa.Core;

/// <summary>What the home page asks the pilot to do next.</summary>
public static class NextStep
{
    /// <summary>
    /// The step for the booking's status, whether it has a plan, whether a flight is being
    /// tracked and whether the sim is connected.
    /// </summary>
    public static HomeStep For(string? bookingStatus, bool hasPlan, bool tracking, bool simConnected)
    {
        if (tracking) return HomeStep.Tracking;
        if (bookingStatus == null) return HomeStep.FindFlight;
        // Only a booking still to be flown (or one started but not tracked here) has steps left;
        // anything else has gone to staff.
        if (bookingStatus is not ("booked" or "flying")) return HomeStep.AwaitingReview;
        // A plan is optional, so a connected sim goes straight to tracking.
        if (simConnected) return HomeStep.StartTracking;
        return hasPlan ? HomeStep.LoadSim : HomeStep.PlanFlight;
    }
}
