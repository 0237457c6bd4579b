namespace TorviRa.Core;

/// <summary>Where the app keeps its files, and which site it talks to.</summary>
public static class AppData
{
    /// <summary>
    /// The app's own folder under the user's local data. Uninstall deletes it whole, so it is never
    /// shared with anything else.
    /// </summary>
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorviRa");

    /// <summary>
    /// The tracker site: the setting TORVIRA_SERVER, else the site's stand-in (stubs/TrackerSite) on
    /// this machine.
    /// </summary>
    public static Uri Server { get; } = new(
        Environment.GetEnvironmentVariable("TORVIRA_SERVER") is { Length: > 0 } server ? server : "http://127.0.0.1:5080/");

    /// <summary>The flight being tracked, kept so a restart can resume it.</summary>
    public static string FlightFile => Path.Combine(Folder, "flight.json");

    /// <summary>The SimBrief alias last used for an import.</summary>
    public static string AliasFile => Path.Combine(Folder, "simbrief-alias.txt");

    /// <summary>True on the test channel: a site on this machine, where the test hooks may run.</summary>
    public static bool Test => Server.IsLoopback;
}
