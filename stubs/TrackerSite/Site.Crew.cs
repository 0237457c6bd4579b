// The tracker site's stand-in: co-pilots, their requests and invites, the seat in another pilot's
// flight, and the shared radio.
using TorviRa.Core;

namespace TorviRa.Stubs;

internal sealed partial class Site
{
    public void MapCrew(RouteGroupBuilder api)
    {
    }

    /// <summary>The co-pilot seat api/me shows; null when the pilot has none.</summary>
    private CrewSeat? SeatOf(Account a) => null;

    /// <summary>How many co-pilot requests and invites wait for the pilot's answer.</summary>
    private int CrewWaiting(Account a) => 0;
}
