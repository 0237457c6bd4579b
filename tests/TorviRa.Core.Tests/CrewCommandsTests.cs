using TorviRa.Core;
using TorviRa.Core.Atc;

namespace TorviRa.Core.Tests;

/// <summary>
/// The first officer's commands reaching the add-on's work folder (job 35), with the user's data
/// folders pointed at a temporary folder as TrackingTests does.
/// </summary>
[Collection("Tracking")]
public sealed class CrewCommandsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("torvira-crew-").FullName;
    private readonly (string?, string?) _before =
        (Environment.GetEnvironmentVariable("XDG_DATA_HOME"), Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"));
    private readonly string _work;

    public CrewCommandsTests()
    {
        var (local, roaming) = (Path.Combine(_root, "local"), Path.Combine(_root, "roaming"));
        Directory.CreateDirectory(local);
        Directory.CreateDirectory(roaming);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", roaming);
        // The first of the add-on's work folders, the one the 2020 sim writes its readings in.
        _work = Path.GetDirectoryName(SimModule.ReadingFiles(local, roaming)[0])!;
        Directory.CreateDirectory(_work);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _before.Item1);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _before.Item2);
        Directory.Delete(_root, true);
    }

    private string File() => System.IO.File.ReadAllText(Path.Combine(_work, "command.txt"));

    private static AtcController Controller()
    {
        var from = new AirportInfo("EGLL", "London Heathrow Airport", "GB", 51.47, -0.46, 83, []);
        var to = new AirportInfo("EGPH", "Edinburgh Airport", "GB", 55.95, -3.37, 135, []);
        return new AtcController(new AtcSetup("EEA1004", from, to, null, null, "", 35000));
    }

    [Fact]
    public void FirstOfficersBeltsCommandIsWrittenForTheAircraftAndDroppedWhenTheKindChanges()
    {
        var atc = Controller();
        FirstOfficer.TakeOver(atc);
        var at = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        var sample = new SimSample { At = at, Lat = 54, Lon = -2, AltFt = 35000, Seatbelts = false };
        // In rough air with the controls, the first officer puts the belts on; AtcService.Do queues
        // each command for the kind of aircraft loaded, and Feed's Keep delivers them.
        var actions = FirstOfficer.Tick(atc, sample, FlightPhase.Cruise, FoHelp.Frequencies, at.ToUnixTimeSeconds(), true, true, false, false);
        var crew = new CrewCommands();
        string kind = CrewCommands.KindOf("PMDG 737-800 Northwind");
        foreach (var command in actions.Select(a => a.Command).OfType<string>()) crew.Add(command, kind, at);
        crew.Keep(kind, at.AddSeconds(1));

        Assert.Equal("pmdg", kind);
        string written = File();
        Assert.StartsWith("alive 1\nkind pmdg\n", written);
        Assert.Contains(" belts 1\n", written);

        // Another aircraft loaded: the PMDG commands are dropped and the file is emptied.
        crew.Keep(CrewCommands.KindOf("Airbus A320neo"), at.AddSeconds(2));
        Assert.Equal("alive 2\nkind sim\n", File());
    }

    [Fact]
    public void EachCommandKeepsItsNumberUntilItExpiresAndNothingIsWrittenBeforeTheFirst()
    {
        var crew = new CrewCommands();
        var at = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        crew.Keep("sim", at);
        Assert.False(System.IO.File.Exists(Path.Combine(_work, "command.txt")));

        crew.Add("com1 121800", "sim", at);
        crew.Keep("sim", at);
        crew.Add("hdg 270", "sim", at.AddSeconds(5));
        crew.Keep("sim", at.AddSeconds(5));
        Assert.Equal("alive 2\nkind sim\n1 com1 121800\n2 hdg 270\n", File());

        // An unchanged queue leaves the file alone; an old command falls out of it.
        crew.Keep("sim", at.AddSeconds(6));
        Assert.Equal("alive 2\nkind sim\n1 com1 121800\n2 hdg 270\n", File());
        crew.Keep("sim", at.AddSeconds(12));
        Assert.Equal("alive 3\nkind sim\n2 hdg 270\n", File());
    }
}
