// The tracker site's stand-in: the liveries and the voice and speech packs it offers, and their files.
using TorviRa.Core;

namespace TorviRa.Stubs;

internal sealed partial class Site
{
    /// <summary>Serves the files of the folders named at the start; a folder not given offers nothing.</summary>
    public void MapDownloads(RouteGroupBuilder api, string? liveries, string? voices, string? speech)
    {
    }
}
