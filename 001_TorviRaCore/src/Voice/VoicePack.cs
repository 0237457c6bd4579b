using System.Security.Cryptography;
using System.Text.Json;

namespace TorviRa.Core.Voice;

public sealed class VoicePack
{
    public VoicePack(string folder, params string[] required)
    {
        Folder = folder;
        _required = required;
    }

    public string Folder { get; }

    public string? PathOf(string name) =>
        Installed() is { } list && list.Files.FirstOrDefault(f => f.Name == name) is { } match
            ? Path.Combine(Folder, match.File)
            : null;

    public bool Ready =>
        Installed() is { } list
        && list.Files.All(f => File.Exists(Path.Combine(Folder, f.File)))
        && Required.All(n => list.Files.Any(f => f.Name == n));

    /// <summary>
    /// With no names given, a pack is ready only once it lists "model", "voices" and "dictionary".
    /// </summary>
    private IEnumerable<string> Required => _required.Length == 0 ? ["model", "voices", "dictionary"] : _required;
    private readonly string[] _required;
    private const string StateFile = "installed.json";
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public VoicePackList? Installed()
    {
        try
        {
            var file = Path.Combine(Folder, StateFile);
            // A missing, unreadable or malformed state file all read as nothing installed, so
            // every caller treats them alike.
            return File.Exists(file) ? JsonSerializer.Deserialize<VoicePackList>(File.ReadAllText(file), Json) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>What's on the list that isn't here or doesn't fit.</summary>
    public List<VoicePackFile> Missing(VoicePackList list)
    {
        // A file counts as present only if the installed list has an equal entry, the file exists,
        // and its size matches the new list. A wrong size alone forces another download.
        var have = Installed()?.Files ?? [];
        return list.Files.Where(f =>
            !have.Contains(f) || !File.Exists(Path.Combine(Folder, f.File)) ||
            new FileInfo(Path.Combine(Folder, f.File)).Length != f.Size).ToList();
    }

    /// <summary>Only whole names. A voice file is a bare name with an extension and nothing else.</summary>
    public static bool SafeName(string file) =>
        file.Length is > 0 and < 100 && file.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') && !file.StartsWith('.');

    /// <summary>
    /// Downloads what's missing and checks every file against what the list claims.
    /// Nothing replaces what's already here until it has proved itself, and a
    /// voice that doesn't match is deleted.
    /// </summary>
    public async Task InstallAsync(VoicePackList list,
        Func<VoicePackFile, string, IProgress<double>, CancellationToken, Task> download,
        IProgress<double>? progress = null, CancellationToken ct = default, IProgress<string>? checking = null)
    {
        // Every name is checked before any path is built from it. A separator or a leading dot
        // could otherwise place a file outside Folder, or let the sweep below target one.
        if (list.Files.Any(f => !SafeName(f.File)))
            throw new InvalidDataException("The voice list names a file it shouldn't.");
        Directory.CreateDirectory(Folder);
        var missing = Missing(list);
        // This is never zero, so progress never divides by it. When nothing is missing, the loop
        // does not run and only the final 1 is reported.
        var total = Math.Max(1, missing.Sum(f => f.Size));
        long before = 0;
        foreach (var file in missing)
        {
            var part = Path.Combine(Folder, file.File + ".part");
            // A copy for the callback, since before moves on once this file is done. For example,
            // with 300 of 1000 bytes done and a 200-byte file half through, it reports 0.4.
            var done = before;
            await download(file, part,
                new Progress<double>(share => progress?.Report((done + share * file.Size) / total)), ct);
            checking?.Report(file.File);
            // Sha256Async returns lowercase, and the list may use either case.
            if (!string.Equals(await Sha256Async(part, ct), file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(part);
                throw new InvalidDataException("A voice file didn't match what the site listed, so it wasn't kept. Try again.");
            }
            // The real name is replaced only after the hash matched, so a failed or cancelled
            // download never touches the working copy.
            File.Move(part, Path.Combine(Folder, file.File), overwrite: true);
            before += file.Size;
        }
        // The state is written only after every file is in place. A throw above leaves the old
        // list in charge.
        File.WriteAllText(Path.Combine(Folder, StateFile), JsonSerializer.Serialize(list, Json));
        // Sweep what the new list doesn't keep.
        var keep = list.Files.Select(f => f.File).Append(StateFile).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // This also clears leftover .part files from earlier failed runs, since they are never in
        // keep.
        foreach (var old in Directory.GetFiles(Folder).Where(p => !keep.Contains(Path.GetFileName(p))))
            File.Delete(old);
        progress?.Report(1);
    }

    /// <summary>Takes every voice away, to put one back. The next launch has none.</summary>
    public void Remove()
    {
        // The state file goes too, so Installed() returns null afterwards.
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }

    /// <summary>Hashes a file without holding it in memory.</summary>
    public static async Task<string> Sha256Async(string path, CancellationToken ct = default)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct);
        // Always 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
