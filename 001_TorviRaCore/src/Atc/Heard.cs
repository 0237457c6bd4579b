namespace TorviRa.Core.Atc;

/// <summary>Everything the parser could pull out of one utterance.</summary>
public sealed record Heard(
    Intent Intent,
    bool Callsign = true,
    string? Runway = null,
    int? Altitude = null,
    bool FlightLevel = false,
    int? Heading = null,
    int? Speed = null,
    string? Squawk = null,
    string? Frequency = null,
    int? Qnh = null,
    string? Waypoint = null,
    bool HoldShort = false,
    bool Takeoff = false,
    bool Land = false,
    bool LineUp = false,
    string Text = "",
    bool OtherDigits = false,
    /// <summary>
    ///   The airport the utterance named (an explicit callsign trailer,
    ///   e.g. "... London Tower" / a tower IDENT), or <c>null</c> when none.
    /// </summary>
    string? Airport = null,
    /// <summary>
    ///   A second intent carried by the SAME transmission — a multi-clearance
    ///   "<c>… 24 turn right heading 140 climb 3000</c>" is heading AND climb,
    ///   and the scorer must see both or the climb deducts as a hallucination.
    /// </summary>
    Intent Also = Intent.Unknown);
