namespace TorviRa.Core.Atc;

/// <summary>One runway of an airport.</summary>
public sealed record AirportRunway(string Name, int LengthFt, bool Closed);

/// <summary>An airport entry.</summary>
public sealed record AirportInfo(string Ident, string Name, string Country, double Latitude, double Longitude, int ElevationFt,
    List<AirportRunway> Runways, Dictionary<string, string>? Frequencies = null)
{
    /// <summary>The frequency of the given kind, if one is known and not empty.</summary>
    public string? Frequency(string kind) => Frequencies?.GetValueOrDefault(kind) is { Length: > 0 } f ? f : null;
}

/// <summary>An airport near a position.</summary>
public sealed record NearAirport(string Ident, string Name, string Municipality, int DistanceNm, int LongestRunwayFt,
    double Latitude = 0, double Longitude = 0);
