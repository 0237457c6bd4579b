namespace TorviRa.Core.Atc;

/// <summary>
/// The first officer's commands on their way to the aircraft: queued as he gives them, then
/// written to command.txt in each of the add-on's work folders, the way failure.txt carries the
/// failures. Each command keeps its sequence number, so the add-on carries it out once however
/// often it reads the file.
/// </summary>
public sealed class CrewCommands
{
    /// <summary>How long a command stays in the file for the add-on to pick up.</summary>
    private static readonly TimeSpan Life = TimeSpan.FromSeconds(10);

    private readonly string _localAppData;
    private readonly string _roamingAppData;
    private readonly List<(int Seq, string Key, string Kind, DateTimeOffset At)> _pending = [];
    private int _seq;
    /// <summary>Counts writes, as FailureService's does, so the add-on sees each new file.</summary>
    private int _alive;
    /// <summary>The command lines last written; null until anything has been.</summary>
    private string? _written;

    /// <summary>Writing under this user's app-data folders, where the sims keep their add-ons' work folders.</summary>
    public CrewCommands()
    {
        _localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    }

    /// <summary>
    /// Which way crew commands reach the loaded aircraft: "pmdg" for PMDG's aircraft, which run
    /// their own systems, and "sim" for every aircraft whose state the sim itself reports.
    /// </summary>
    public static string KindOf(string aircraftTitle) =>
        aircraftTitle.Contains("PMDG", StringComparison.OrdinalIgnoreCase) ? "pmdg" : "sim";

    /// <summary>Queues a command such as "com1 121800" or "belts 1"; Keep delivers it.</summary>
    public void Add(string key, string kind, DateTimeOffset now) => _pending.Add((++_seq, key, kind, now));

    /// <summary>
    /// With each sample: drops the commands meant for another kind of aircraft or too old to
    /// matter, and rewrites the file when what it should hold has changed.
    /// </summary>
    public void Keep(string kind, DateTimeOffset now)
    {
        _pending.RemoveAll(c => c.Kind != kind || now - c.At > Life);
        string lines = string.Concat(_pending.Select(c => $"{c.Seq} {c.Key}\n"));
        // Nothing has changed, or nothing was ever written and there is still nothing to write.
        // Once something has been written, an emptied queue is written too, so the add-on stops
        // seeing the old commands.
        if (lines == (_written ?? "")) return;
        _written = lines;
        string text = $"alive {++_alive}\nkind {kind}\n" + lines;
        foreach (string folder in SimAirportFiles.WorkFolders(_localAppData, _roamingAppData))
            try { File.WriteAllText(Path.Combine(folder, "command.txt"), text); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
