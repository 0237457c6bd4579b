// The tracker site's stand-in: a pilot's schedule of legs, drafted, previewed, confirmed and cancelled.
using TorviRa.Core;

namespace TorviRa.Stubs;

internal sealed partial class Site
{
    public void MapSchedule(RouteGroupBuilder api)
    {
    }

    /// <summary>The schedule's current leg as api/me shows it; null without a schedule.</summary>
    private ScheduleNow? ScheduleNow(Account a) => null;

    /// <summary>After an airline flight's finish (the booking already cleared), the schedule moves to its next leg.</summary>
    private void ScheduleFlown(Account a, Flight flight, string arrived)
    {
    }
}
