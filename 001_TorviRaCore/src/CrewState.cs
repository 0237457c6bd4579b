using TorviRa.Core.Atc;

namespace TorviRa.Core;

/// <summary>A station's phone state. The JSON member order is pinned, so these
/// properties must serialize in web's key insertion order — serverless.js's
/// <c>radioStateFor</c>, state-set sites, phone reads: station, pending,
/// needsReadback, squawk, frequency, callsign, faa, readback. <c>Readback</c> is
/// typed (not <c>object</c>) so the cast is compile-time.</summary>
public sealed record CrewState(
    string Station,
    string Pending,
    bool NeedsReadback,
    string Squawk,
    string Frequency,
    string Callsign,
    bool Faa = false,
    Heard? Readback = null);
