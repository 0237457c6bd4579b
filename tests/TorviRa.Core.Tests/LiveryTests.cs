/*
 * Exercises livery installation against a temporary Community folder: each test builds real zip
 * archives with their SHA-256 hex, describes them with a listing, and drives Liveries through
 * filtering, checking, installing, updating and removing. Results are judged by the folder tree
 * left on disk afterwards. xUnit makes a new instance per test, so each test gets its own
 * temporary root, deleted with everything under it on Dispose.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using TorviRa.Core;
using TorviRa.Core.Voice;

namespace TorviRa.Core.Tests;

public sealed class LiveryTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("torvira-livery-").FullName;
    private string Community => Path.Combine(_root, "Community");

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>A zip of the given entries, its name and its hash as the site lists them.</summary>
    private (string Zip, string Hash) Zip(string name, params (string Entry, string Text)[] entries)
    {
        var zip = Path.Combine(_root, name);
        // The archive must be disposed before its bytes are read at the return, because a zip's
        // central directory is written only on close; hashing earlier would hash an incomplete
        // file.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var (entry, text) in entries)
                using (var w = new StreamWriter(archive.CreateEntry(entry).Open()))
                    w.Write(text);
        // Convert.ToHexString gives uppercase, so it is lowered: the test compares this hash with
        // VoicePack.Sha256Async's result for the same zip.
        return (zip, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))).ToLowerInvariant());
    }

    /// <summary>
    /// Only the package, file name, hash and replaced folders vary; every listing requires
    /// "pmdg-aircraft-77w", the folder the first test creates so HasAircraft finds it.
    /// </summary>
    private static LiveryInfo Listing(string package, string file, string hash, List<string>? replaces = null) =>
        new("G-EEAA", "B77W", "Boeing 777-300ER", "PMDG 777-300ER", "EGLL", package, "2.0", file, 1000, hash,
            "pmdg-aircraft-77w", replaces);

    [Fact]
    public async Task ALiveryIsListedCheckedInstalledOverTheOneItReplacesThenRemoved()
    {
        // The required aircraft folder, which must still exist after both the install and the
        // removal.
        Directory.CreateDirectory(Path.Combine(Community, "pmdg-aircraft-77w"));
        // The folder the first listing replaces; installing must delete it.
        Directory.CreateDirectory(Path.Combine(Community, "ee-livery-77w-old"));
        // The entries sit under a top-level folder named like the package, which the install
        // unwraps rather than nesting.
        var (zip, hash) = Zip("ee-livery-77w.zip",
            ("ee-livery-77w/manifest.json", "{\"package_version\":\"2.0\"}"),
            ("ee-livery-77w/SimObjects/Airplanes/EE 77W/texture.EE/fuselage.dds", "paint"));
        List<LiveryInfo> site =
        [
            Listing("ee-livery-77w", "ee-livery-77w.zip", hash, ["ee-livery-77w-old"]),
            // Neither may ever be offered: one would overwrite the tracker's add-on, the other
            // delete a folder outside the Community folder.
            Listing(SimModule.Package, "ee-livery-77w.zip", hash),
            Listing("ee-livery-evil", "ee-livery-77w.zip", hash, [".."]),
        ];

        // Exactly one of the three listings may pass IsSafe, so a listing named like the tracker's
        // own add-on and one replacing ".." must both be refused.
        var livery = Assert.Single(site, Liveries.IsSafe);
        Assert.True(Liveries.HasAircraft(Community, livery.Requires));
        Assert.Null(Liveries.InstalledVersion(Community, livery.Package));
        Assert.Equal(livery.Sha256, await VoicePack.Sha256Async(zip));

        Liveries.Install(zip, Community, livery);
        Assert.Equal("2.0", Liveries.InstalledVersion(Community, livery.Package));
        // The zip's own package folder is unwrapped, not nested.
        Assert.True(File.Exists(Path.Combine(Community, "ee-livery-77w", "SimObjects", "Airplanes", "EE 77W", "texture.EE", "fuselage.dds")));
        Assert.False(Directory.Exists(Path.Combine(Community, "ee-livery-77w-old")));
        // No staging folder named after the package plus ".new" may be left once the install
        // completes.
        Assert.False(Directory.Exists(Path.Combine(Community, "ee-livery-77w.new")));
        Assert.True(Directory.Exists(Path.Combine(Community, "pmdg-aircraft-77w")));

        Liveries.Remove(Community, livery.Package);
        Assert.Null(Liveries.InstalledVersion(Community, livery.Package));
        Assert.True(Directory.Exists(Path.Combine(Community, "pmdg-aircraft-77w")));
    }

    [Fact]
    public void AnUpdateLeavesNoOldFileAndAZipReachingOutsideIsRefused()
    {
        // These archives have no top-level folder, so Install also accepts entries at the zip's
        // root.
        var (v1, h1) = Zip("v1.zip", ("manifest.json", "{\"package_version\":\"1.0\"}"), ("old.dds", "old"));
        var (v2, h2) = Zip("v2.zip", ("manifest.json", "{\"package_version\":\"2.0\"}"), ("new.dds", "new"));
        Directory.CreateDirectory(Community);
        Liveries.Install(v1, Community, Listing("ee-livery-77w", "v1.zip", h1));
        Liveries.Install(v2, Community, Listing("ee-livery-77w", "v2.zip", h2));
        Assert.Equal("2.0", Liveries.InstalledVersion(Community, "ee-livery-77w"));
        // Only v2's files remain, so an update replaces the package folder instead of merging into
        // it.
        Assert.Equal(["manifest.json", "new.dds"],
            Directory.GetFiles(Path.Combine(Community, "ee-livery-77w")).Select(Path.GetFileName).Order());

        // The entry "../../outside.txt" would resolve two levels above the package folder; Install
        // must throw an IOException, write nothing outside, and leave version 2.0 in place.
        var (bad, hb) = Zip("bad.zip", ("manifest.json", "{\"package_version\":\"3.0\"}"), ("../../outside.txt", "x"));
        Assert.ThrowsAny<IOException>(() => Liveries.Install(bad, Community, Listing("ee-livery-77w", "bad.zip", hb)));
        Assert.False(File.Exists(Path.Combine(_root, "outside.txt")));
        Assert.False(File.Exists(Path.Combine(Community, "outside.txt")));
        // The live package is the one installed before.
        Assert.Equal("2.0", Liveries.InstalledVersion(Community, "ee-livery-77w"));
    }
}
