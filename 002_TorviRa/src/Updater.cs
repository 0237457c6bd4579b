using Velopack;
using Velopack.Sources;

namespace TorviRa;

/// <summary>
/// Handles updates: releases come from the site's downloads/tracker folder, are
/// downloaded in the background, and are applied on a restart.
///
/// Only an installed application updates itself, so CheckAsync does nothing
/// unless Installed is true.
/// </summary>
public sealed class Updater
{
    private readonly UpdateManager _manager;
    private UpdateInfo _ready;

    public Updater(Uri site)
    {
        // The leading slash makes the feed path absolute, so any path already on site is replaced
        // rather than extended.
        _manager = new UpdateManager(new SimpleWebSource(new Uri(site, "/downloads/tracker/").AbsoluteUri));
    }

    /// <summary>True only when running from a real install, never from a dev build.</summary>
    public bool Installed => _manager.IsInstalled;

    /// <summary>
    /// Checks for a newer release, downloads it, and reports whether one is now
    /// ready to apply.
    /// </summary>
    public async Task<bool> CheckAsync()
    {
        // Once a release is downloaded, later calls report it without checking again.
        if (!Installed || _ready != null)
        {
            return _ready != null;
        }
        UpdateInfo info = await _manager.CheckForUpdatesAsync();
        if (info == null)
        {
            return false;
        }
        // _ready is set only after the download completes, so a failed download leaves nothing to
        // apply and the next call tries again.
        await _manager.DownloadUpdatesAsync(info);
        _ready = info;
        return true;
    }

    public void ApplyAndRestart()
    {
        // Does nothing unless CheckAsync has readied a release.
        if (_ready != null)
        {
            _manager.ApplyUpdatesAndRestart(_ready.TargetFullRelease);
        }
    }
}
