/*
 * Two immutable positional records, one for a sampled track point and one for a timed event.
 */
namespace TorviRa.Core;

public sealed record PointRecord(int Seq, long At, double Lat, double Lon, int Alt, int Gs, int Hdg, int Vs, string Phase);

public sealed record EventRecord(int Seq, long At, string Kind, string Value);
