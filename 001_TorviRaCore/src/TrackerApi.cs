namespace TorviRa.Core;

/// <summary>
/// Size and Sha256 describe the downloadable File; Replaces names other liveries this one
/// supersedes.
/// </summary>
public sealed record LiveryInfo(
    string Registration,
    string Type,
    string TypeName,
    string Aircraft,
    string? Hub,
    string? Package,
    string? Version,
    string? File,
    long Size,
    string Sha256,
    string Requires,
    List<string>? Replaces = null,
    // Optional: raw options as a JSON string, and the PMDG package
    // options of a PMDG aircraft.
    string? Options = null,
    PmdgOptions? Pmdg = null);

// One [section] entry of a PMDG package options file.
public sealed record PmdgSetting(string Section, string Key, string Value);

/// <summary>
/// Settings are written under their Section headings in the options file of Package.
/// </summary>
public sealed record PmdgOptions(string Package, List<PmdgSetting> Settings);

public sealed record LiveryList(List<LiveryInfo> Liveries);
