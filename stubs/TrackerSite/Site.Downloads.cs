// The tracker site's stand-in: the liveries and the voice and speech packs it offers, and their files.
using TorviRa.Core;

namespace TorviRa.Stubs;

internal sealed partial class Site
{
    public void MapDownloads(RouteGroupBuilder api)
    {
    }
}
