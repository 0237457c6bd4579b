namespace TorviRa.Core;

/// <summary>Weather at and around an aerodrome: the live METAR and the current TAF.</summary>
public sealed record WeatherReport(
    string Ident,
    string Name,
    string Metar,
    DateTimeOffset? MetarTime,
    string Taf,
    DateTimeOffset? TafIssued,
    DateTimeOffset? TafValidTo,
    bool Stale);

/// <summary>
/// Text helpers for the weather briefing: checking a typed aerodrome code and wording
/// when an observation was made and how long a forecast is good for.
/// </summary>
public static class WeatherText
{
    /// <summary>
    /// What the pilot may say to ask for a weather report.  "WEATHER" must already have been
    /// taken off the front: the code is what is left.  The code is three or four characters
    /// and letters and digits only.  Anything else is not a code.
    /// </summary>
    public static string? CleanCode(string typed)
    {
        // A null input is treated as empty and so comes back null; upper-casing before the check
        // lets a code typed in lower case pass.
        var code = (typed ?? "").Trim().ToUpperInvariant();
        if (code.Length is < 3 or > 4) return null;
        // Only ASCII letters and digits count, so an accented letter or a space inside the code
        // rejects the whole code.
        return code.All(c => c is (>= 'A' and <= 'Z') or (>= '0' and <= '9')) ? code : null;
    }

    /// <summary>How old an observation is, for the spoken and written briefing.</summary>
    public static string Observed(DateTimeOffset? time, DateTimeOffset now)
        => time is not { } at ? "" : $"Observed {at.UtcDateTime:HH:mm}Z, {Ago(at, now)}";

    /// <summary>When a TAF was issued and how long it is good for.</summary>
    public static string Forecast(DateTimeOffset? issued, DateTimeOffset? validTo)
    {
        // Either time may be missing; with both missing the result is an empty string, and with
        // only the end time it starts with the lower-case "valid until".
        var parts = new List<string>();
        if (issued is { } issue) parts.Add($"Issued {issue.UtcDateTime:dd MMM HH:mm}Z");
        if (validTo is { } valid) parts.Add($"valid until {valid.UtcDateTime:dd MMM HH:mm}Z");
        return string.Join(", ", parts);
    }

    private static string Ago(DateTimeOffset time, DateTimeOffset now)
    {
        // A time in the future clamps to zero and reads "just now"; the int cast truncates, so
        // 59.9 minutes is 59.
        var minutes = (int)Math.Max(0, (now - time).TotalMinutes);
        // From two hours the hours are whole and rounded down: 119 minutes is "119 minutes ago",
        // 150 minutes is "2 hours ago".
        return minutes switch
        {
            0 => "just now",
            1 => "1 minute ago",
            < 120 => $"{minutes} minutes ago",
            _ => $"{minutes / 60} hours ago",
        };
    }
}

/// <summary>
/// How far ahead or behind a flight is, in words: within five minutes either way it is
/// on time, otherwise the minutes early or late are said.
/// </summary>
public static class FlightTiming
{
    /// <summary>
    /// Positive minutes are late and negative are early; the five-minute band is inclusive, so 5
    /// and -5 are on time while 6 is "6 minutes late" and -7 is "7 minutes early".
    /// </summary>
    public static string Describe(int minutes)
        => Math.Abs(minutes) <= 5 ? "on time"
           : $"{Math.Abs(minutes)} minutes {(minutes > 0 ? "late" : "early")}";
}

/// <summary>A flight plan: route, alternate, cruise level, distance, time and fuel.</summary>
/// <param name="Route">The route: where it goes, through any airways and waypoints.</param>
/// <param name="Alternate">The aerodrome to divert to.</param>
/// <param name="CruiseFt">The height it means to fly at, in feet.</param>
/// <param name="DistanceNm">How far it is, in nautical miles.</param>
/// <param name="EnrouteMinutes">How long the cruise is expected to take.</param>
/// <param name="BlockFuel">Fuel for the whole trip.</param>
/// <param name="FuelUnits">The unit the fuel is given in.</param>
/// <param name="Attribution">Where the plan came from.</param>
/// <param name="Passengers">How many are on board, where the source said.</param>
/// <param name="Steps">The route broken down into its steps.</param>
public sealed record PlanInfo(
    string Route, string Alternate, int CruiseFt, int DistanceNm,
    int EnrouteMinutes, int BlockFuel, string FuelUnits, string Attribution,
    int? Passengers = null, List<TorviRa.Core.Atc.PlanStep>? Steps = null);

/// <summary>The written briefing for a plan.</summary>
/// <param name="Text">The briefing itself.</param>
/// <param name="PdfUrl">Where the plan can be read as a PDF.</param>
/// <param name="Attribution">Who produced the plan.</param>
public sealed record PlanBriefing(string Text, string PdfUrl, string Attribution);

/// <summary>A planner's own page for this flight.</summary>
public sealed record PlannerLink(string Path);

/// <summary>
/// What an air traffic controller says on a channel.
/// </summary>
/// <param name="Channel">The channel it is said on.</param>
/// <param name="Speaker">The callsign to be heard as.</param>
/// <param name="Station">The station's number.</param>
/// <param name="StationName">The facility speaking, as it would be called on the air.</param>
/// <param name="Text">What they said.</param>
public sealed record RadioOut(string Channel, string Speaker, int Station, string StationName, string Text);
