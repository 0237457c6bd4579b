using System.Security.Cryptography;
using TorviRa.Core.Voice;

namespace TorviRa.Core.Tests;

/// <summary>Voice pack installs, with a download that writes the served files' bytes.</summary>
public sealed class VoicePackTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own empty root, removed by
    /// Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("torvira-voices-").FullName;
    /// <summary>
    /// Both the download's source and the basis of each entry's expected size and hash.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Served = new()
    {
        ["kokoro.onnx"] = "model bytes"u8.ToArray(),
        ["voices.bin"] = "voice bytes"u8.ToArray(),
        ["dictionary.txt"] = "HELLO HH AH0 L OW1"u8.ToArray(),
    };

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Size and upper-case hex SHA-256 come from the served bytes; passing sha replaces the hash to
    /// force a mismatch.
    /// </summary>
    private static VoicePackFile Entry(string name, string file, string? sha = null) =>
        new(name, file, Served[file].Length, sha ?? Convert.ToHexString(SHA256.HashData(Served[file])));

    /// <summary>Stands for the app's download: the served file's bytes written to the path given.</summary>
    private static async Task Download(VoicePackFile file, string to, IProgress<double> progress, CancellationToken ct)
    {
        // Writes the whole file, then reports progress as 1, complete.
        await File.WriteAllBytesAsync(to, Served[file.File], ct);
        progress.Report(1);
    }

    [Fact]
    public async Task APackDownloadsChecksAndInstallsEveryFile()
    {
        var pack = new VoicePack(Path.Combine(_root, "voices"));
        var list = new VoicePackList("1", [Entry("model", "kokoro.onnx"), Entry("voices", "voices.bin"), Entry("dictionary", "dictionary.txt")]);
        double last = 0;
        await pack.InstallAsync(list, Download, new Progress<double>(p => last = p));

        Assert.True(pack.Ready);
        Assert.Empty(pack.Missing(list));
        Assert.Equal(Served["voices.bin"], File.ReadAllBytes(pack.PathOf("voices")!));
        // Staged downloads must not remain next to the installed files.
        Assert.DoesNotContain(Directory.GetFiles(pack.Folder), f => f.EndsWith(".part"));
    }

    [Fact]
    public async Task AFileWithTheWrongHashIsRefusedAndTheInstalledPackKept()
    {
        var pack = new VoicePack(Path.Combine(_root, "voices"));
        var good = new VoicePackList("1", [Entry("model", "kokoro.onnx"), Entry("voices", "voices.bin"), Entry("dictionary", "dictionary.txt")]);
        await pack.InstallAsync(good, Download);
        // A newer list whose voices file the server doesn't match.
        var bad = new VoicePackList("2", [good.Files[0], Entry("voices", "voices.bin", new string('0', 64)), good.Files[2]]);

        // The voices entry's hash has the right length but doesn't match, so the install throws.
        await Assert.ThrowsAsync<InvalidDataException>(() => pack.InstallAsync(bad, Download));
        // The failed install leaves the previous version recorded, ready, and its voices file
        // unchanged.
        Assert.Equal("1", pack.Installed()!.Version);
        Assert.True(pack.Ready);
        Assert.Equal(Served["voices.bin"], File.ReadAllBytes(pack.PathOf("voices")!));
        Assert.DoesNotContain(Directory.GetFiles(pack.Folder), f => f.EndsWith(".part"));
    }
}
