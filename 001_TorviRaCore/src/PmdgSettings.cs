using System.Text;
using TorviRa.Core.Voice;

namespace TorviRa.Core;

/// <summary>
/// Writing a livery's PMDG settings into the aircraft's own options file for its
/// registration, in PMDG's work folder for the package. The rest of the file is kept,
/// and the original is backed up once, as <see cref="Events.PmdgFmcReadout.Change"/> does.
/// </summary>
public static class PmdgSettings
{
    /// <summary>
    /// The package roots the named sim keeps its add-ons' work folders in: the same roots
    /// <see cref="Events.PmdgFmcReadout.Files"/> searches. A name not known here gets all of them.
    /// </summary>
    public static IEnumerable<string> DataRoots(string localAppData, string roamingAppData, string simName)
    {
        string store2020 = Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalState\packages");
        string steam2020 = Path.Combine(roamingAppData, @"Microsoft Flight Simulator\Packages");
        string store2024 = Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalState\WASM");
        string steam2024 = Path.Combine(roamingAppData, @"Microsoft Flight Simulator 2024\WASM");
        // The names are SimModule.Installs' own.
        return simName switch
        {
            "Microsoft Flight Simulator 2020" => [store2020],
            "Microsoft Flight Simulator 2020 (Steam)" => [steam2020],
            "Microsoft Flight Simulator 2024" => [Path.Combine(store2024, "MSFS2024"), Path.Combine(store2024, "MSFS2020")],
            "Microsoft Flight Simulator 2024 (Steam)" => [Path.Combine(steam2024, "MSFS2024"), Path.Combine(steam2024, "MSFS2020")],
            _ => [store2020, steam2020, Path.Combine(store2024, "MSFS2020"), Path.Combine(store2024, "MSFS2024"),
                  Path.Combine(steam2024, "MSFS2020"), Path.Combine(steam2024, "MSFS2024")],
        };
    }

    /// <summary>
    /// The first root's work folder for exactly this package, or null when there is none:
    /// PMDG makes it the first time the aircraft is flown.
    /// </summary>
    public static string? AircraftFolder(IEnumerable<string> roots, string package) =>
        roots.Select(r => Path.Combine(r, package, "work")).FirstOrDefault(Directory.Exists);

    /// <summary>
    /// Sets each <c>[Section] Key=Value</c> in the registration's options file, then any
    /// the livery's own options file holds, which are locked to its paint and so win.
    /// Returns what was done, as a word: "set", "updated" or "already set".
    /// </summary>
    public static string Apply(string aircraftFolder, string registration, List<PmdgSetting> settings, string? liveryOptionsPath)
    {
        // The registration becomes a file name, so it must be a bare one.
        if (!VoicePack.SafeName(registration))
            throw new InvalidDataException($"The registration {registration} can't be used as a file name.");
        var all = settings.ToList();
        if (liveryOptionsPath != null && File.Exists(liveryOptionsPath))
            all.AddRange(Read(File.ReadAllText(liveryOptionsPath, Encoding.Latin1)));

        var file = Path.Combine(aircraftFolder, "Aircraft", registration + ".ini");
        var existed = File.Exists(file);
        // Latin1 round trip, not UTF-8, so every byte the file held comes back unchanged.
        var text = existed ? Encoding.Latin1.GetString(File.ReadAllBytes(file)) : "";
        var next = all.Aggregate(text, (t, s) => Set(t, s.Section, s.Key, s.Value));
        if (next == text) return "already set";
        if (existed)
        {
            var backup = file + ".ee-backup";
            // Made once, so later changes never overwrite the earliest copy.
            if (!File.Exists(backup)) File.Copy(file, backup);
        }
        else Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, Encoding.Latin1.GetBytes(next));
        return existed ? "updated" : "set";
    }

    /// <summary>
    /// Sets one key in one section, replacing its line if the section has it, else adding
    /// it after the section's last line, or adding the section at the end.
    /// </summary>
    private static string Set(string text, string section, string key, string value)
    {
        var eol = text.Contains("\r\n") ? "\r\n" : "\n";
        var list = text.Replace("\r\n", "\n").Split('\n').ToList();
        // A trailing newline, or an empty file, would otherwise add an empty last line.
        if (text.EndsWith('\n') || text == "") list.RemoveAt(list.Count - 1);
        var line = key + "=" + value;
        var start = list.FindIndex(l => l.Trim().Equals($"[{section}]", StringComparison.OrdinalIgnoreCase));
        if (start < 0)
        {
            if (list.Count > 0 && list[^1].Trim() != "") list.Add("");
            list.AddRange([$"[{section}]", line]);
            return string.Join(eol, list) + eol;
        }
        var end = list.FindIndex(start + 1, l => l.TrimStart().StartsWith('['));
        end = end < 0 ? list.Count : end;
        for (var i = start + 1; i < end; i++)
        {
            var eq = list[i].IndexOf('=');
            if (eq < 0 || !list[i][..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
            if (list[i] == line) return text;
            list[i] = line;
            return string.Join(eol, list) + (text.EndsWith('\n') ? eol : "");
        }
        // After the section's last non-blank line, so a blank line before the next header stays.
        var at = end;
        while (at > start + 1 && list[at - 1].Trim() == "") at--;
        list.Insert(at, line);
        return string.Join(eol, list) + (text.EndsWith('\n') ? eol : "");
    }

    /// <summary>Every <c>Key=Value</c> under a <c>[Section]</c> header in an options file.</summary>
    private static IEnumerable<PmdgSetting> Read(string text)
    {
        string? section = null;
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var l = raw.Trim();
            if (l.StartsWith('[') && l.EndsWith(']')) section = l[1..^1];
            else if (section != null && l.IndexOf('=') is > 0 and var eq && !l.StartsWith(';'))
                yield return new PmdgSetting(section, l[..eq].Trim(), l[(eq + 1)..].Trim());
        }
    }
}
