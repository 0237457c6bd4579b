namespace TorviRa.Core;

/// <summary>
/// The flight's figures for the stream overlay, already rounded by the caller: heading within
/// 0-359, vertical speed to 10 fpm, whole minutes, and "paused" or the phase's name.
/// </summary>
public sealed record OverlayData(
    string Flight,
    string From,
    string To,
    string Aircraft,
    int AltitudeFt,
    int SpeedKt,
    string Phase,
    int? LandingFpm,
    int AirspeedKt,
    int Heading,
    int VerticalFpm,
    int FlightMinutes);

/// <summary>The overlay's rows the pilot can show or hide, other than the flight number.</summary>
public static class OverlayItems
{
    /// <summary>Keyed by the row ids in OverlayPage, labelled with its dt texts, in its order.</summary>
    public static IReadOnlyList<(string Key, string Label)> All { get; } =
    [
        ("route", "Route"),
        ("aircraft", "Aircraft"),
        ("phase", "Phase"),
        ("altitude", "Altitude"),
        ("ground-speed", "Ground speed"),
        ("airspeed", "Airspeed"),
        ("heading", "Heading"),
        ("vertical-speed", "Vertical speed"),
        ("flight-time", "Flight time"),
        ("landing", "Landing"),
    ];
}
