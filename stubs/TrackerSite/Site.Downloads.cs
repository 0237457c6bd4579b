// The tracker site's stand-in: the liveries and the voice and speech packs it offers, and their files.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using TorviRa.Core;
using TorviRa.Core.Voice;

namespace TorviRa.Stubs;

internal sealed partial class Site
{
    /// <summary>Serves the files of the folders named at the start; a folder not given offers nothing.</summary>
    public void MapDownloads(RouteGroupBuilder api, string? liveries, string? voices, string? speech)
    {
        api.MapGet("/liveries", () => { lock (_gate) return Results.Json(new LiveryList(LiveriesIn(liveries))); });
        api.MapGet("/liveries/{file}", (string file) => { lock (_gate) return Send(file, Offered(liveries, "*.zip")); });
        api.MapGet("/voices", () => { lock (_gate) return Results.Json(Pack(voices)); });
        api.MapGet("/speech", () => { lock (_gate) return Results.Json(Pack(speech)); });
        // Both packs' files come from here, the voice pack's first where a name is in both.
        api.MapGet("/voices/files/{file}", (string file) =>
        {
            lock (_gate) return Send(file, [.. Offered(voices, "*"), .. Offered(speech, "*")]);
        });
    }

    // The files of a folder on offer, by name: only bare names, which are all the app takes.
    private static List<FileInfo> Offered(string? folder, string pattern)
        => folder != null && Directory.Exists(folder)
            ? [.. new DirectoryInfo(folder).GetFiles(pattern).Where(f => VoicePack.SafeName(f.Name)).OrderBy(f => f.Name, StringComparer.Ordinal)]
            : [];

    // A file's SHA-256 as lowercase hex, as the app works it out to compare.
    private static string Sha256Of(FileInfo file)
    {
        using var stream = file.OpenRead();
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// The liveries: each zip whose name holds a fleet aircraft's registration, with the package,
    /// version and aircraft folder its manifest.json gives.
    /// </summary>
    private List<LiveryInfo> LiveriesIn(string? folder)
    {
        var list = new List<LiveryInfo>();
        foreach (var zip in Offered(folder, "*.zip"))
        {
            if (_fleet.FirstOrDefault(p => zip.Name.Contains(p.Registration, StringComparison.OrdinalIgnoreCase)) is not { } plane)
                continue;
            var (package, version, requires) = Manifest(zip);
            var type = Types[plane.Type];
            list.Add(new LiveryInfo(plane.Registration, type.Code, type.Name, type.Name, plane.Hub, package, version, zip.Name,
                zip.Length, Sha256Of(zip), requires));
        }
        return list;
    }

    // The package a livery zip installs as (the folder holding its manifest.json, else the zip's
    // own name), the manifest's package_version and the folder of the aircraft it paints (its
    // first dependency); no version where the zip or its manifest can't be read.
    private static (string Package, string? Version, string Requires) Manifest(FileInfo zip)
    {
        var stem = Path.GetFileNameWithoutExtension(zip.Name);
        try
        {
            using var archive = ZipFile.OpenRead(zip.FullName);
            var entry = archive.Entries.FirstOrDefault(e => e.FullName == "manifest.json")
                ?? archive.Entries.FirstOrDefault(e => e.Name == "manifest.json" && e.FullName.Count(c => c == '/') == 1);
            if (entry == null) return (stem, null, "");
            var package = entry.FullName.Contains('/') ? entry.FullName[..entry.FullName.IndexOf('/')] : stem;
            using var reader = entry.Open();
            using var doc = JsonDocument.Parse(reader);
            var root = doc.RootElement;
            var version = root.TryGetProperty("package_version", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var requires = root.TryGetProperty("dependencies", out var deps) && deps.ValueKind == JsonValueKind.Array
                && deps.EnumerateArray().FirstOrDefault() is { ValueKind: JsonValueKind.Object } first
                && first.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String ? name.GetString()! : "";
            return (package, version, requires);
        }
        catch (Exception e) when (e is InvalidDataException or IOException or JsonException)
        {
            return (stem, null, "");
        }
    }

    /// <summary>A pack's files, each named by its stem; the version stands for the list's hashes together.</summary>
    private static VoicePackList Pack(string? folder)
    {
        var files = Offered(folder, "*")
            .Select(f => new VoicePackFile(Path.GetFileNameWithoutExtension(f.Name), f.Name, f.Length, Sha256Of(f))).ToList();
        var version = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            string.Join("\n", files.Select(f => f.File + " " + f.Sha256))))).ToLowerInvariant()[..12];
        return new VoicePackList(version, files);
    }

    // One of the files on offer, with its length; a name with a path in it is refused.
    private static IResult Send(string file, List<FileInfo> offered)
    {
        if (!VoicePack.SafeName(file))
            return TrackerSite.Fail(HttpStatusCode.BadRequest, "bad_name", "Ask for a file by its bare name, with no folder in it.");
        return offered.FirstOrDefault(f => f.Name == file) is { } found
            ? Results.File(found.FullName, found.Extension == ".zip" ? "application/zip" : "application/octet-stream", found.Name)
            : TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", $"The website has no file {file} to download.");
    }
}
