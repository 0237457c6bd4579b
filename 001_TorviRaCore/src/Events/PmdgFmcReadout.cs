namespace TorviRa.Core.Events;

/// <summary>
/// Finding and editing PMDG's options files, which is where the switch for the
/// CDU broadcast lives.
/// </summary>
/// <remarks>
/// <para>
/// Several package trees are searched for <c>pmdg-aircraft-77*</c> and
/// <c>pmdg-aircraft-73*</c> folders rather than any one being taken as the one
/// the simulator reads.
/// </para>
/// <para>
/// <see cref="Change"/> edits the file in place and backs the original up to
/// <c>.ee-backup</c> first, but refuses outright while the simulator is running:
/// the file is read when the aircraft loads, and nothing written afterwards
/// reaches a simulator that has already read it.
/// </para>
/// </remarks>
public static class PmdgFmcReadout
{
    public const string Key = "EnableCDUBroadcast.2";
    public const string Key737 = "EnableCDUBroadcast.1";

    /// <summary>
    /// The key this aircraft's options file's own switch lives under:
    /// <see cref="Key737"/> for the 737, <see cref="Key"/> otherwise.
    /// </summary>
    public static string KeyFor(string file) =>
        Path.GetFileName(file).StartsWith("737", StringComparison.OrdinalIgnoreCase)
            ? Key737
            : Key;

    public static IReadOnlyList<string> Files(string localAppData, string roamingAppData)
    {
        var roots = new[]
        {
            Path.Combine(localAppData, @"Packages\Microsoft.FlightSimulator_8wekyb3d8bbwe\LocalState\packages"),
            Path.Combine(roamingAppData, @"Microsoft Flight Simulator\Packages"),
            Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalState\WASM\MSFS2020"),
            Path.Combine(localAppData, @"Packages\Microsoft.Limitless_8wekyb3d8bbwe\LocalState\WASM\MSFS2024"),
            Path.Combine(roamingAppData, @"Microsoft Flight Simulator 2024\WASM\MSFS2020"),
            Path.Combine(roamingAppData, @"Microsoft Flight Simulator 2024\WASM\MSFS2024"),
        };
        var found = new List<string>();
        // Roots that don't exist are skipped. An error in one tree drops only that tree's finds,
        // so the others are still searched.
        foreach (var root in roots.Where(Directory.Exists))
        {
            try
            {
                found.AddRange(Directory.GetDirectories(root, "pmdg-aircraft-77*")
                    .Select(d => Path.Combine(d, "work", "777_Options.ini"))
                    .Where(File.Exists));
                found.AddRange(Directory.GetDirectories(root, "pmdg-aircraft-73*")
                    .Select(d => Path.Combine(d, "work", "737_Options.ini"))
                    .Where(File.Exists));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return found;
    }

    /// <summary>Whether either simulator is running.</summary>
    public static bool SimRunning() =>
        System.Diagnostics.Process.GetProcessesByName("FlightSimulator").Length +
        System.Diagnostics.Process.GetProcessesByName("FlightSimulator2024").Length > 0;

    /// <summary>Whether the readout key is on in the [SDK] section of this options file.</summary>
    public static bool IsOn(string text, string key = Key)
    {
        // Only lines after the first [SDK] header count, up to the next section. Spaces are
        // ignored, and the value must be exactly 1, so "=0" or "=10" reads as off.
        var after = Lines(text).SkipWhile(l => !IsSdk(l)).Skip(1).TakeWhile(l => !l.TrimStart().StartsWith('['));
        return after.Any(l => l.Replace(" ", "").Equals($"{key}=1", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Adds the readout key under [SDK], creating the section if there is none.
    /// </summary>
    public static string TurnOn(string text, string key = Key)
    {
        if (IsOn(text, key))
            return text;

        // Any CRLF in the file makes every written line end in CRLF.
        var eol = text.Contains("\r\n") ? "\r\n" : "\n";
        var list = Lines(text).ToList();
        var sdk = list.FindIndex(IsSdk);
        if (sdk < 0)
            return text + (text.Length == 0 || text.EndsWith('\n') ? "" : eol) + "[SDK]" + eol + key + "=1" + eol;
        // The key goes directly under the header, and the rest of the section keeps its order.
        list.Insert(sdk + 1, key + "=1");
        // Ends with what it began with, so the other keys the file holds are not reflowed.
        return string.Join(eol, list) + (text.EndsWith('\n') ? eol : "");
    }

    /// <summary>
    /// Only the readout lines, so turning it off cannot take AllowSDK or anything else
    /// the file turns up with.
    /// </summary>
    public static string TurnOff(string text, string key = Key)
    {
        var eol = text.Contains("\r\n") ? "\r\n" : "\n";
        var list = Lines(text).ToList();
        var sdk = list.FindIndex(IsSdk);
        if (sdk < 0)
            return text;

        // The section runs to the next header or the end of the file.
        var end = list.FindIndex(sdk + 1, l => l.TrimStart().StartsWith('['));
        end = end < 0 ? list.Count : end;
        var removed = false;
        // Going backwards keeps the indices not yet visited valid after RemoveAt. Lowering end
        // keeps it pointing at the same following header.
        for (var i = end - 1; i > sdk; i--)
        {
            if (!list[i].Replace(" ", "").StartsWith($"{key}=", StringComparison.OrdinalIgnoreCase))
                continue;
            list.RemoveAt(i);
            end--;
            removed = true;
        }
        if (!removed)
            return text;

        // An [SDK] section left holding nothing goes too.
        if (list.Skip(sdk + 1).Take(end - (sdk + 1)).All(string.IsNullOrWhiteSpace))
            list.RemoveRange(sdk, end - sdk);

        // If the file was only that section, nothing is left and no newline is added.
        return string.Join(eol, list) + (text.EndsWith('\n') && list.Count > 0 ? eol : "");
    }

    /// <summary>
    /// Turns the readout on or off for the aircraft this file is the options file of,
    /// per <see cref="KeyFor"/>, backing the original up on first touch. Refuses
    /// outright while the simulator is running, for the reason the type's own
    /// remarks give.
    /// </summary>
    public static bool Change(string file, bool on, Func<bool>? simRunning = null)
    {
        // A caller can pass its own check in place of the process lookup.
        if (simRunning is null ? SimRunning() : simRunning())
            return false;
        var before = File.ReadAllBytes(file);
        var text = System.Text.Encoding.Latin1.GetString(before);
        var key = KeyFor(file);
        var next = on ? TurnOn(text, key) : TurnOff(text, key);
        // Nothing to change returns true without writing a backup.
        if (next == text)
            return true;
        var backup = file + ".ee-backup";
        // The backup is made only once, so later changes never overwrite the earliest copy.
        if (!File.Exists(backup))
            File.Copy(file, backup);
        // Latin1 round trip, not UTF-8, so every byte the file held comes back unchanged.
        File.WriteAllBytes(file, System.Text.Encoding.Latin1.GetBytes(next));
        return true;
    }

    private static bool IsSdk(string line) =>
        line.Trim().Equals("[SDK]", StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<string> Lines(string text)
    {
        var parts = text.Replace("\r\n", "\n").Split('\n');
        // A trailing newline would otherwise add an empty last line, and joining would then double
        // it.
        return text.EndsWith('\n') ? parts[..^1] : parts;
    }
}
