using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using TorviRa.Core.Voice;

namespace TorviRa.Core.Tests;

/// <summary>Voice pack installs, with the files served by a listener on 127.0.0.1.</summary>
public sealed class VoicePackTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("torvira-voices-").FullName;
    private readonly HttpListener _listener = new();
    private readonly HttpClient _http = new();
    private readonly string _address;
    private static readonly Dictionary<string, byte[]> Served = new()
    {
        ["kokoro.onnx"] = "model bytes"u8.ToArray(),
        ["voices.bin"] = "voice bytes"u8.ToArray(),
        ["dictionary.txt"] = "HELLO HH AH0 L OW1"u8.ToArray(),
    };

    public VoicePackTests()
    {
        // A free port, then the listener on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _address = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_address);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext c;
                try { c = await _listener.GetContextAsync(); } catch { return; }
                var body = Served.GetValueOrDefault(c.Request.Url!.AbsolutePath.TrimStart('/'));
                c.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) await c.Response.OutputStream.WriteAsync(body);
                c.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        _listener.Close();
        _http.Dispose();
        Directory.Delete(_root, true);
    }

    private static VoicePackFile Entry(string name, string file, string? sha = null) =>
        new(name, file, Served[file].Length, sha ?? Convert.ToHexString(SHA256.HashData(Served[file])));

    /// <summary>What the app's download does: the file fetched to the path it's given.</summary>
    private async Task Download(VoicePackFile file, string to, IProgress<double> progress, CancellationToken ct)
    {
        using var response = await _http.GetAsync(_address + file.File, ct);
        response.EnsureSuccessStatusCode();
        await File.WriteAllBytesAsync(to, await response.Content.ReadAsByteArrayAsync(ct), ct);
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

        await Assert.ThrowsAsync<InvalidDataException>(() => pack.InstallAsync(bad, Download));
        Assert.Equal("1", pack.Installed()!.Version);
        Assert.True(pack.Ready);
        Assert.Equal(Served["voices.bin"], File.ReadAllBytes(pack.PathOf("voices")!));
        Assert.DoesNotContain(Directory.GetFiles(pack.Folder), f => f.EndsWith(".part"));
    }
}
