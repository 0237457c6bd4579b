/*
 * Builds fake sim data folders under a temporary root holding a 777 and a 737 options file, then
 * uses PmdgFmcReadout to find them, switch the readout on, and back off. Each file is read with
 * its own key, so the two aircraft may store the switch differently.
 */
using TorviRa.Core.Events;

namespace TorviRa.Core.Tests;

public sealed class PmdgFmcReadoutTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("torvira-fmc-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>Settings' FMC readout switch: each options file's own key, as Pages.FmcReadoutOn reads them.</summary>
    private static bool On(IReadOnlyList<string> files) =>
        files.All(f => PmdgFmcReadout.IsOn(File.ReadAllText(f), PmdgFmcReadout.KeyFor(f)));

    [Fact]
    public void TheReadoutIsSwitchedOnInEachAircraftsFileWithABackupAndOffAgainToTheOriginal()
    {
        string local = Path.Combine(_root, "local"), roaming = Path.Combine(_root, "roaming");
        // On Linux the backslashes are part of the folder's name, as PmdgFmcReadout builds it.
        string work777 = Path.Combine(local, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalState\WASM\MSFS2024", "pmdg-aircraft-77w", "work");
        string work737 = Path.Combine(roaming, @"Microsoft Flight Simulator\Packages", "pmdg-aircraft-738", "work");
        Directory.CreateDirectory(work777);
        Directory.CreateDirectory(work737);
        string options777 = Path.Combine(work777, "777_Options.ini"), options737 = Path.Combine(work737, "737_Options.ini");
        const string original777 = "[Version]\r\nBuild=3\r\n[SDK]\r\nAllowSDK=1\r\n", original737 = "[Options]\nUnits=KG\n";
        File.WriteAllText(options777, original777);
        File.WriteAllText(options737, original737);

        // Files must find both, one under the local data root and one under the roaming one.
        var files = PmdgFmcReadout.Files(local, roaming);
        Assert.Equal(new HashSet<string> { options777, options737 }, files.ToHashSet());
        Assert.False(On(files));

        // While the sim runs nothing is written.
        Assert.False(PmdgFmcReadout.Change(options777, true, () => true));
        Assert.Equal(original777, File.ReadAllText(options777));

        foreach (var file in files) Assert.True(PmdgFmcReadout.Change(file, true, null));
        Assert.True(On(files));
        Assert.Contains("EnableCDUBroadcast.1=1", File.ReadAllText(options737));
        // Switching on keeps the original bytes, CRLF line endings included, in a ".ee-backup"
        // file beside the options file.
        Assert.Equal(original777, File.ReadAllText(options777 + ".ee-backup"));

        // Switching off must restore each file exactly, so the 737 file's plain "\n" endings come
        // back too.
        foreach (var file in files) Assert.True(PmdgFmcReadout.Change(file, false, null));
        Assert.False(On(files));
        Assert.Equal(original777, File.ReadAllText(options777));
        Assert.Equal(original737, File.ReadAllText(options737));
    }
}
