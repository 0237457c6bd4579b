// The tracker site's stand-in: dispatch and bookings, the jump, the planner page and its plans, a
// manual report, and the outcome of a diversion.
using TorviRa.Core;

namespace TorviRa.Stubs;

internal sealed partial class Site
{
    public void MapDispatch(RouteGroupBuilder api)
    {
    }

    /// <summary>The planner's pages, outside the API: the app opens them without a token.</summary>
    public void MapPlanner(WebApplication app)
    {
    }

    /// <summary>The diversion api/me shows for the dispatcher to settle; null while none waits.</summary>
    private DiversionPending? DiversionOf(Account a) => null;

    /// <summary>After an airline flight's finish (the booking already cleared), what follows where it arrived.</summary>
    private void Flown(Account a, Flight flight, string arrived)
    {
    }
}
