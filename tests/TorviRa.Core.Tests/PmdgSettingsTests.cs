using System.Text;
using TorviRa.Core;

namespace TorviRa.Core.Tests;

public sealed class PmdgSettingsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("torvira-pmdg-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void TheLiverySettingsGoIntoTheAircraftFileKeepingTheRestAndABackup()
    {
        string local = Path.Combine(_root, "local"), roaming = Path.Combine(_root, "roaming");
        var roots = PmdgSettings.DataRoots(local, roaming, "Microsoft Flight Simulator 2024 (Steam)").ToList();
        // A folder with a suffix is not the aircraft's own; the exact package name is.
        Directory.CreateDirectory(Path.Combine(roots[0], "pmdg-aircraft-77w-su1", "work"));
        Directory.CreateDirectory(Path.Combine(roots[1], "pmdg-aircraft-77w", "work", "Aircraft"));
        var work = PmdgSettings.AircraftFolder(roots, "pmdg-aircraft-77w");
        Assert.Equal(Path.Combine(roots[1], "pmdg-aircraft-77w", "work"), work);

        var file = Path.Combine(work!, "Aircraft", "G-EEAA.ini");
        // A Latin1 byte the file holds must come back as it was.
        var original = "[Units]\r\nWeight=LBS\r\nTemp=F\r\n\r\n[Displays]\r\nName=Caf\u00e9\r\n";
        File.WriteAllBytes(file, Encoding.Latin1.GetBytes(original));
        // The livery's own options file, for a setting locked to its paint.
        var liveryOptions = Path.Combine(_root, "options.ini");
        File.WriteAllText(liveryOptions, "[Cabin]\nSigns=ELECTRONIC\n");
        List<PmdgSetting> settings =
        [
            new("Units", "Weight", "KG"),
            new("Units", "Temp", "C"),
            new("Displays", "Clock", "DIGITAL"),
        ];

        Assert.Equal("updated", PmdgSettings.Apply(work!, "G-EEAA", settings, liveryOptions));
        Assert.Equal("[Units]\r\nWeight=KG\r\nTemp=C\r\n\r\n[Displays]\r\nName=Caf\u00e9\r\nClock=DIGITAL\r\n\r\n[Cabin]\r\nSigns=ELECTRONIC\r\n",
            Encoding.Latin1.GetString(File.ReadAllBytes(file)));
        Assert.Equal(Encoding.Latin1.GetBytes(original), File.ReadAllBytes(file + ".ee-backup"));

        // Applying again changes nothing, and the first backup stays.
        Assert.Equal("already set", PmdgSettings.Apply(work!, "G-EEAA", settings, liveryOptions));
        Assert.Equal(Encoding.Latin1.GetBytes(original), File.ReadAllBytes(file + ".ee-backup"));

        // A registration with no file yet gets one, with nothing to back up.
        Assert.Equal("set", PmdgSettings.Apply(work!, "G-EEAB", settings, null));
        Assert.Equal("[Units]\nWeight=KG\nTemp=C\n\n[Displays]\nClock=DIGITAL\n", File.ReadAllText(Path.Combine(work!, "Aircraft", "G-EEAB.ini")));
        Assert.False(File.Exists(Path.Combine(work!, "Aircraft", "G-EEAB.ini.ee-backup")));
    }
}
