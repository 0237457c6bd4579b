// The tracker site's stand-in: a pilot's free flights, their own fleet and logbook, and a free
// flight's finish.
using TorviRa.Core;

namespace TorviRa.Stubs;

internal sealed partial class Site
{
    public void MapFree(RouteGroupBuilder api)
    {
    }

    /// <summary>The pilot's free-flight hours, for api/me.</summary>
    private double FreeHoursOf(Account a) => 0;

    /// <summary>The free logbook and hours a pilot's record shows, when the pilot shares them; nulls otherwise.</summary>
    private (List<FreeShared>? Logbook, double? Hours) FreeSharedOf(Account a) => (null, null);

    /// <summary>The airports and type the planner page files a plan for a free flight with; null for no such free flight.</summary>
    private (string From, string To, string Type)? FreePlanTarget(int freeId) => null;

    /// <summary>A free flight's finish (the booking already cleared): it is logged where it arrived.</summary>
    private FinishResult FinishFree(Account a, Flight flight, string arrived, int? landing, int activeSeconds)
        => new("logged", [], null!, Arrived: arrived, Minutes: activeSeconds / 60, LandingFpm: landing);
}
