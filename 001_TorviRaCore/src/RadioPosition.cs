namespace TorviRa.Core;

/// <summary>An aircraft's position for the radio ADS-B dict: coordinates,
/// altitude, ground speed, heading, on-ground flag and the runway, if any.</summary>
public sealed record RadioPosition(
    double Lat, double Lon, int Alt, int Gs, int Heading, bool Ground, string? Runway);
