namespace TorviRa.Core;

/// <summary>Whether an app may keep the tracker over a simulator's fullscreen.</summary>
public sealed record OverlayPermission(bool Allowed, string Reason);
