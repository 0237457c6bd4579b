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
}
