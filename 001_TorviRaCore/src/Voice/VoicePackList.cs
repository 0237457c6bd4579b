namespace TorviRa.Core.Voice;

/// <summary>A downloadable voice pack file with its size and SHA-256 hash.</summary>
public sealed record VoicePackFile(string Name, string File, long Size, string Sha256);

/// <summary>
/// Version is a label for the list as a whole; each file carries its own size and hash.
/// </summary>
public sealed record VoicePackList(string Version, List<VoicePackFile> Files);
