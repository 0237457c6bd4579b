using TorviRa.Core.Atc;

namespace TorviRa.Core;

/// <summary>The <c>/api/radio</c> reply. Lift of the anonymous reply object at
/// server.js:2526-2538. Web sends <c>heard</c> for old clients but reads
/// <c>traffic</c> first — same structural top-level ADS-B dict
/// (<c>raw_json.ac[].radio</c>), re-read here from the same typed Bundle field.
/// <c>crewCalls</c> is deprecated both ends (server.js:2530-2532) — still
/// carried for shape parity, nothing reads it.</summary>
public sealed record RadioReply(
    long Last, int Interval, List<RadioIn> Heard,
    List<TrafficInfo>? Traffic = null, List<Heard>? CrewCalls = null);
