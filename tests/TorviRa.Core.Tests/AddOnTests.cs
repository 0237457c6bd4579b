/*
 * Checks the add-on's lifecycle inside a throwaway folder tree. SimModule.Installs finds a sim's
 * Community folder from the InstalledPackagesPath line of a UserCfg.opt under the roaming folder.
 * InstalledVersion reads the package_version from the installed manifest. Install replaces an
 * older package, so the old package's extra files and the staging folder are gone afterwards.
 * After Remove there is no version left to read.
 */
using TorviRa.Core;

namespace TorviRa.Core.Tests;

public sealed class AddOnTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance for each test, so each test gets its own prefixed temporary root,
    /// and Dispose deletes it recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("torvira-addon-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void TheAddOnIsFoundThroughUserCfgThenInstalledOverAnOldOneAndRemoved()
    {
        string local = Path.Combine(_root, "local"), roaming = Path.Combine(_root, "roaming");
        string community = Path.Combine(_root, "Packages", "Community");
        Directory.CreateDirectory(local);
        Directory.CreateDirectory(roaming);
        Directory.CreateDirectory(community);
        // On Linux the backslashes are part of the file's name, as SimModule builds it.
        File.WriteAllText(Path.Combine(roaming, @"Microsoft Flight Simulator\UserCfg.opt"),
            "{Graphics\n}\nInstalledPackagesPath \"" + Path.Combine(_root, "Packages") + "\"\n");
        // An older install with a file the new version no longer has.
        Directory.CreateDirectory(Path.Combine(community, SimModule.Package));
        // The old manifest says 1.5.0, which the test reads back before installing. old.wasm is a
        // file that only the old package has.
        File.WriteAllText(Path.Combine(community, SimModule.Package, "manifest.json"), "{\"package_version\":\"1.5.0\"}");
        File.WriteAllText(Path.Combine(community, SimModule.Package, "old.wasm"), "old");

        var sim = Assert.Single(SimModule.Installs(local, roaming));
        Assert.Equal(("Microsoft Flight Simulator 2020 (Steam)", community), (sim.Name, sim.Community));
        Assert.Equal("1.5.0", SimModule.InstalledVersion(sim.Community));

        // The package the app ships beside itself (Pages.AddOnSource).
        SimModule.Install(Path.Combine(AppContext.BaseDirectory, "AddOn", SimModule.Package), sim.Community);
        Assert.Equal(SimModule.Version, SimModule.InstalledVersion(sim.Community));
        // Installing over the old folder must drop files the shipped package lacks, not just
        // overwrite the ones it has.
        Assert.False(File.Exists(Path.Combine(community, SimModule.Package, "old.wasm")));
        // Install works through a side folder named after the package plus ".new", and that folder
        // must not outlive it.
        Assert.False(Directory.Exists(Path.Combine(community, SimModule.Package + ".new")));

        SimModule.Remove(sim.Community);
        Assert.Null(SimModule.InstalledVersion(sim.Community));
    }
}
