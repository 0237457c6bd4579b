using System.IO.Compression;
using TorviRa.Core.Voice;

namespace TorviRa.Core;

/// <summary>
/// Installing the airline's liveries into a sim's Community folder, as pure file logic
/// beside <see cref="SimModule"/>: each livery is a package of its own, named by the site.
/// </summary>
public static class Liveries
{
    /// <summary>
    /// Whether a listed livery can be offered at all. Every name here becomes a folder or
    /// file path, so each must be a bare name, and none may be the tracker's own add-on.
    /// </summary>
    public static bool IsSafe(LiveryInfo l) =>
        l.File is { } file && VoicePack.SafeName(file)
        && l.Package is { } package && VoicePack.SafeName(package) && !IsAddOn(package)
        && (l.Requires == "" || VoicePack.SafeName(l.Requires))
        && (l.Replaces ?? []).All(r => VoicePack.SafeName(r) && !IsAddOn(r))
        // Without a version the page could never tell an install from an update.
        && !string.IsNullOrEmpty(l.Version)
        && l.Sha256.Length == 64 && l.Sha256.All(char.IsAsciiHexDigit);

    /// <summary>The version an installed livery claims, or null if it isn't installed.</summary>
    public static string? InstalledVersion(string community, string? package) =>
        package == null ? null : SimModule.InstalledVersion(community, package);

    /// <summary>Whether the aircraft the livery paints is in this Community folder.</summary>
    public static bool HasAircraft(string community, string requires) =>
        requires == "" || Directory.Exists(Path.Combine(community, requires));

    /// <summary>
    /// Unpacks the downloaded zip into the Community folder as the livery's package,
    /// taking away the liveries it replaces. Staged first, then swapped, as
    /// <see cref="SimModule.Install"/> does.
    /// </summary>
    public static void Install(string zip, string community, LiveryInfo l)
    {
        var target = Path.Combine(community, l.Package!);
        var staging = target + ".new";
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        // ExtractToDirectory refuses, with an IOException, any entry that would land outside
        // staging, so a bad zip never writes beside the Community folder.
        ZipFile.ExtractToDirectory(zip, staging);
        // A zip holding the package folder itself is unwrapped, so the files sit at the
        // package's top either way.
        var entries = Directory.GetFileSystemEntries(staging);
        var from = entries.Length == 1 && Directory.Exists(entries[0])
            && string.Equals(Path.GetFileName(entries[0]), l.Package, StringComparison.OrdinalIgnoreCase)
            ? entries[0] : staging;
        foreach (var old in l.Replaces ?? [])
            Remove(community, old);
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Directory.Move(from, target);
        // Only the emptied wrapper is left when the zip held the package folder.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
    }

    /// <summary>Takes a livery's package out of the Community folder, if it is there.</summary>
    public static void Remove(string community, string? package)
    {
        if (package == null) return;
        var target = Path.Combine(community, package);
        if (Directory.Exists(target)) Directory.Delete(target, true);
    }

    private static bool IsAddOn(string package) =>
        string.Equals(package, SimModule.Package, StringComparison.OrdinalIgnoreCase);
}
