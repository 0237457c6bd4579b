using System.Text;
using System.Text.Json;

namespace TorviRa.Core;

/// <summary>An installed sim, by name, and its Community folder.</summary>
public sealed record SimInstall(string Name, string Community);

/// <summary>
/// Installing the sim module, as pure path-and-file logic, so it can be tested against a
/// fake folder rather than the real one.
///
/// Two kinds of place matter:
///  - the community folder, read from each sim's UserCfg.opt, which is where the
///    simulator itself says its packages live. Known roots are scanned rather than
///    trusting one: more than one sim can be installed.
///  - the folders where the module writes its readings file, one per known sim layout.
/// </summary>
public static class SimModule
{
    public const string Package = "ee-flight-tracker";
    public const string Version = "1.6.0";
    public const string FileName = "readings.txt";

    /// <summary>
    /// Every place the module's readings file may be written, one per known sim layout.
    /// </summary>
    public static IReadOnlyList<string> ReadingFiles(string localAppData, string roamingAppData)
        => new[]
        {
            Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalState\packages"),
            Path.Combine(roamingAppData, @"Microsoft Flight Simulator\Packages"),
            Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalState\WASM\MSFS2020"),
            Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalState\WASM\MSFS2024"),
            Path.Combine(roamingAppData, @"Microsoft Flight Simulator 2024\WASM\MSFS2020"), // Steam
            Path.Combine(roamingAppData, @"Microsoft Flight Simulator 2024\WASM\MSFS2024"), // Steam
        }.Select(f => Path.Combine(f, Package, "work", FileName)).ToList();

    /// <summary>
    /// The community folder of each sim that is actually installed. Named per sim: the
    /// same package goes to every one.
    /// </summary>
    public static IReadOnlyList<SimInstall> Installs(string localAppData, string roamingAppData)
    {
        // A sim is offered only when its own config names its packages folder and that
        // folder has a Community folder in it.
        (string Name, string UserCfg)[] candidates =
        {
            ("Microsoft Flight Simulator 2020",
                Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalCache\UserCfg.opt")),
            ("Microsoft Flight Simulator 2020 (Steam)",
                Path.Combine(roamingAppData, @"Microsoft Flight Simulator\UserCfg.opt")),
            ("Microsoft Flight Simulator 2024",
                Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalCache\UserCfg.opt")),
            ("Microsoft Flight Simulator 2024 (Steam)",
                Path.Combine(roamingAppData, @"Microsoft Flight Simulator 2024\UserCfg.opt")),
        };

        var found = new List<SimInstall>();
        foreach (var (name, cfg) in candidates)
            try
            {
                // A missing or unreadable config skips just that sim; the other candidates are
                // still checked.
                if (!File.Exists(cfg)) continue;
                var packages = PackagesPath(File.ReadAllText(cfg));
                if (packages == null) continue;
                var community = Path.Combine(packages, "Community");
                if (Directory.Exists(community)) found.Add(new SimInstall(name, community));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return found;
    }

    /// <summary>
    /// The <c>InstalledPackagesPath</c> from a UserCfg.opt, or null if there is none.
    /// It is a quoted path on one line.
    /// </summary>
    public static string? PackagesPath(string userCfg)
    {
        // Multiline lets ^ match at each line start, so the key may sit on any line. The first
        // match wins, and an empty quoted path does not match.
        var m = System.Text.RegularExpressions.Regex.Match(userCfg,
            @"^\s*InstalledPackagesPath\s+""([^""]+)""", System.Text.RegularExpressions.RegexOptions.Multiline);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>The version an existing install claims, or null if there is none.</summary>
    public static string? InstalledVersion(string community, string package = Package)
    {
        var manifest = Path.Combine(community, package, "manifest.json");
        try
        {
            if (!File.Exists(manifest)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(manifest));
            // A manifest without a string version returns "", which is not null, so the folder
            // still counts as an install.
            return doc.RootElement.TryGetProperty("package_version", out var v) ? v.GetString() ?? "" : "";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return "";  // present but unreadable counts as an install to be replaced
        }
    }

    /// <summary>
    /// Copies the extracted package into the community folder.
    ///
    /// The old version is removed rather than copied over, so no files from an earlier
    /// version are left behind.
    /// </summary>
    public static void Install(string source, string community)
    {
        var target = Path.Combine(community, Package);
        var staging = target + ".new";
        // A staging folder left by an interrupted install is cleared first, so File.Copy below
        // never meets an existing file.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(staging, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            // A failure here leaves the live package untouched; only the staging folder is partly
            // written.
            File.Copy(file, to);
        }
        // staged first, then swapped: a half-written package must never be the live one
        if (Directory.Exists(target)) Directory.Delete(target, true);
        // Between the delete and the move there is briefly no package; if the move fails, the
        // staged copy stays in place beside the community folder.
        Directory.Move(staging, target);
    }

    public static void Remove(string community)
    {
        var target = Path.Combine(community, Package);
        if (Directory.Exists(target)) Directory.Delete(target, true);
    }
}

/// <summary>
/// A readable name for the simulator the module reports. A reported name containing
/// "Sunrise" or a version 12 is MSFS 2024; "Kittyhawk" or a version 11 is MSFS 2020.
/// Anything else is shown as reported rather than guessed.
/// </summary>
public static class SimNames
{
    const string Family = "Microsoft Flight Simulator";
    public static string Display(string? reported)
    {
        var sim = (reported ?? "").Trim();
        // An empty or whitespace-only name shows the family name without a year.
        if (sim == "") return Family;
        if (sim.Contains("sunrise", StringComparison.OrdinalIgnoreCase)
            || System.Text.RegularExpressions.Regex.IsMatch(sim, @"(^|\s)12(\.|$)"))
            return Family + " 2024";
        if (sim.Contains("kittyhawk", StringComparison.OrdinalIgnoreCase)
            || System.Text.RegularExpressions.Regex.IsMatch(sim, @"(^|\s)11(\.|$)"))
            return Family + " 2020";
        return sim;  // a version we have not seen yet: say so plainly
    }
}
