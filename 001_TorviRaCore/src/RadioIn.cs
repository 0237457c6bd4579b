namespace TorviRa.Core;

/// <summary>One decoded radio-chatter transmission (in or out). Mirrors web's
/// <c>RadioIn</c> (server.js) — the <c>in | null</c> half of <c>RadioLine</c>.</summary>
public sealed record RadioIn(
    long Id, int Voice, string Speaker, int Station, string StationName, string Text);
