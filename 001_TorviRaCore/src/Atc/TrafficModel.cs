using System.Text.RegularExpressions;

namespace TorviRa.Core.Atc;

/// <summary>
/// One aircraft in the pilot's world — another flight nearby, or a machine's own aircraft
/// offered to the pilot as traffic. A negative FlightId marks it a machine's aircraft.
/// </summary>
public sealed record TrafficInfo(
    int FlightId,
    string Flight,
    double Lat,
    double Lon,
    int AltFt,
    int GsKt,
    int Heading,
    bool OnGround,
    string From,
    string To,
    string Runway,
    string? Spoken = null,
    int VerticalFpm = 0)
{
    /// <summary>
    /// A negative FlightId is the only thing that marks a machine's aircraft.
    /// </summary>
    public bool Ai => FlightId < 0;
}

/// <summary>
/// The words ATC speaks. All of these are pure functions of their parameters — nothing here
/// seeds or reads its own RNG.
/// </summary>
public static class AtcWords
{
    static readonly string[] Digit =
    [
        "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "niner",
    ];

    public static string Digits(string digits) => string.Join(' ', digits
        .Where(char.IsDigit).Select(c => Digit[c - '0']));

    /// <summary>Spoken callsign at the register level — "Echo four five six",
    /// "Echo Alpha Lima two zero three".</summary>
    public static string Callsign(string flight)
    {
        var digits = new string([.. flight.Where(char.IsDigit)]);
        if (digits.Length == 0)
        {
            // A flight with no digits is spelled out letter by letter; any non-ASCII letter is
            // dropped here rather than indexing outside the alphabet.
            return string.Join(' ', flight.Where(char.IsAsciiLetter)
                .Select(c => Understand.Alphabet[char.ToUpperInvariant(c) - 'A'])
                .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
        }
        // Only the leading letters form the airline prefix; letters after the first digit are
        // ignored, and the digits are gathered from the whole string.
        string prefix = new([.. flight.TakeWhile(char.IsLetter)]);
        prefix = prefix.ToUpperInvariant();
        string spoken = prefix switch
        {
            "EEA" => "Echo",
            "" => "",
            _ => string.Join(' ', prefix
                .Select(c => Understand.Alphabet[c - 'A'])
                .Select(w => char.ToUpperInvariant(w[0]) + w[1..])),
        };
        return $"{spoken} {Digits(digits)}".Trim();
    }

    public static string Runway(string runway)
    {
        string side = runway.Length > 2
            ? runway[2] switch { 'L' => " left", 'R' => " right", 'C' => " centre", _ => "" }
            : "";
        // The first two characters are always read as the runway number, so a one-digit designator
        // must be zero-padded like "09"; a third character of L, R or C adds the side.
        return $"runway {Digits(runway[..2])}{side}";
    }

    /// <summary>
    /// Altitude as the radios say it — "flight level three six zero" above the transition,
    /// thousands and hundreds below.
    /// </summary>
    public static string Altitude(int feet, int transitionFt)
    {
        // Altitudes above the transition become flight levels in three digits, so 36000 is "flight
        // level three six zero" and 5000 is "flight level zero five zero".
        if (feet > transitionFt)
            return "flight level " + Digits((feet / 100).ToString("000"));
        // Below the transition only thousands and hundreds are spoken; tens are dropped, so 2550
        // reads as two thousand five hundred feet.
        int thousands = feet / 1000, hundreds = feet % 1000 / 100;
        return (thousands > 0 ? Voice.Numbers.Words(thousands) + " thousand" : "")
            + (hundreds > 0 ? (thousands > 0 ? " " : "") + Voice.Numbers.Words(hundreds) + " hundred" : "")
            + " feet";
    }

    /// <summary>"Heading" plus three heading digits — "heading zero six zero", "heading three six zero".</summary>
    public static string Heading(int heading) => "heading " + Digits(heading.ToString("000"));
    public static string Squawk(string code) => "squawk " + Digits(code);

    public static string Frequency(string frequency)
    {
        string[] parts = frequency.Split('.');
        // Trailing zeros after the decimal are not spoken, so "118.700" reads "one one eight
        // decimal seven" and "121.000" reads just the whole part.
        string decimals = parts.Length > 1 ? parts[1].TrimEnd('0') : "";
        return Digits(parts[0]) + (decimals.Length > 0 ? " decimal " + Digits(decimals) : "");
    }

    /// <summary>A specified wind spoken as transmitted — "wind two seven zero degrees, one six knots".</summary>
    public static string Wind(Wind? wind) => wind switch
    {
        null => "",
        { Calm: true } => "wind calm",
        { Direction: null } w => $"wind variable, {Digits(w.Speed.ToString())} knots",
        var w => $"wind {Digits(w.Direction!.Value.ToString("000"))} degrees, {Digits(w.Speed.ToString())} knots"
            + (w.Gust is int g ? $", gusting {Digits(g.ToString())}" : ""),
    };

    public static string Pressure((int Value, bool Inches)? pressure) => pressure switch
    {
        null => "",
        (var value, true) => "altimeter " + Digits(value.ToString("0000")),
        var (value, _) => "QNH " + Digits(value.ToString()),
    };

    /// <summary>
    /// A place as the radios speak it. Delegates to CabinScript.Place, so a displayed airport
    /// name and a spoken one cannot diverge.
    /// </summary>
    public static string Place(string? airportName) =>
        Cabin.CabinScript.Place(airportName);
}
/// <summary>
/// ATIS — the always-on terminal broadcast. Deterministic: no model step. The weather is
/// metar text; the letter is the hour modulo 26 — next hour's ATIS is the next letter.
/// </summary>
public static class Atis
{
    static readonly string[] Alphabet =
    [
        "Alpha", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot", "Golf", "Hotel", "India",
        "Juliet", "Kilo", "Lima", "Mike", "November", "Oscar", "Papa", "Quebec", "Romeo",
        "Sierra", "Tango", "Uniform", "Victor", "Whiskey", "Xray", "Yankee", "Zulu",
    ];

    /// <summary>
    /// The letter cycles with the UTC hour, so hour 0 is Alpha and hour 23 is Xray; with 24 hours a
    /// day Yankee and Zulu never appear, and the same hour always gives the same letter.
    /// </summary>
    public static string Letter(DateTimeOffset at) => Alphabet[at.UtcDateTime.Hour % Alphabet.Length];

    /// <summary>
    /// The ATIS as spoken text from the metar and the runway in use: clouds, visibility and
    /// temperature/dew come out of the metar — CAVOK when it says so. A missing metar degrades
    /// to "weather not available".
    /// </summary>
    public static string Text(string? place, string? metar, string? runway, DateTimeOffset at, bool arrival, string? approach = null)
    {
        string letter = Letter(at);
        // The issue time comes from the metar's DDHHMMZ group, keeping only HHMM, so "121250Z"
        // reads "one two five zero"; with no such group the broadcast falls back to the UTC time
        // of at.
        var hm = Regex.Match(metar ?? "", @"\b\d{2}(\d{4})Z\b");
        string zulu = hm.Success ? hm.Groups[1].Value : at.UtcDateTime.ToString("HHmm");

        var bits = new List<string>
        {
            $"{place} {(arrival ? "arrival" : "departure")} information {letter}, time {AtcWords.Digits(zulu)}",
        };
        if (runway is not null)
            bits.Add(arrival ? $"expect {approach ?? "ILS"} approach, {AtcWords.Runway(runway)}" : $"departure {AtcWords.Runway(runway)}");

        if (metar is null)
        {
            bits.Add("weather not available");
        }
        else
        {
            string windSpoken = AtcWords.Wind(Runways.WindOf(metar));
            if (windSpoken.Length > 0) bits.Add(windSpoken);
            if (Regex.IsMatch(metar, @"\bCAVOK\b")) bits.Add("CAVOK");
            else
            {
                string? vis = Visibility(metar);
                if (vis is not null) bits.Add(vis);
                bits.Add(Clouds(metar));
            }
            // The temperature/dew pattern needs the slash between two 2-digit groups, so a 4-digit
            // visibility or a runway token never matches; only the first such pair in the metar is
            // used.
            if (Regex.Match(metar, @"\b(M?\d{2})/(M?\d{2})\b") is { Success: true } td)
                bits.Add($"temperature {Degrees(td.Groups[1].Value)}, dew point {Degrees(td.Groups[2].Value)}");
            if (AtcWords.Pressure(Runways.PressureOf(metar)) is { Length: > 0 } p) bits.Add(p);
        }
        bits.Add($"acknowledge receipt of information {letter} on first contact");
        // Every fragment gets a capital first letter and the fragments are joined as sentences, so
        // an empty place yields a leading space before "arrival" or "departure".
        return string.Join(". ", bits.Select(Cap)) + ".";
    }

    /// <summary>"visibility four zero zero zero metres" / "… three kilometres" — the four
    /// digit METAR visibility or US statute miles.</summary>
    static string? Visibility(string metar)
    {
        // Visibility takes the first whitespace-bounded four-digit token; the surrounding spaces
        // keep the day-time group such as 121250Z and the temperature pair out of the match.
        if (Regex.Match(metar, @"\s(\d{4})\s") is { Success: true } four)
        {
            int m = int.Parse(four.Groups[1].Value);
            // 9999 is the METAR code for ten kilometres or more; below 5000 the metres are read
            // digit by digit, from 5000 up they drop to whole kilometres, so 8000 becomes "eight
            // kilometres".
            return m >= 9999 ? "visibility one zero kilometres or more"
                : m < 5000 ? $"visibility {AtcWords.Digits(m.ToString())} metres"
                : $"visibility {AtcWords.Digits((m / 1000).ToString())} kilometres";
        }
        return Regex.Match(metar, @"\s(\d{1,2})SM\b") is { Success: true } sm
            ? $"visibility {AtcWords.Digits(sm.Groups[1].Value)} miles" : null;
    }

    /// <summary>"cloud few three thousand feet, scattered four thousand five hundred feet" —
    /// the groups the station actually reported; none gives "no significant cloud".</summary>
    static string Clouds(string metar)
    {
        var groups = Regex.Matches(metar, @"\b(FEW|SCT|BKN|OVC)(\d{3})(CB|TCU)?\b")
            .Select(m =>
            {
                string amount = m.Groups[1].Value switch
                {
                    "FEW" => "few", "SCT" => "scattered", "BKN" => "broken", _ => "overcast",
                };
                // The three-digit cloud height is in hundreds of feet, so SCT045 gives 4500 feet.
                int feet = int.Parse(m.Groups[2].Value) * 100;
                string kind = m.Groups[3].Value switch { "CB" => " cumulonimbus", "TCU" => " towering cumulus", _ => "" };
                return $"{amount}{kind} {Feet(feet)}";
            })
            .ToList();
        return groups.Count > 0 ? "cloud " + string.Join(", ", groups) : "no significant cloud";
    }

    static string Feet(int feet)
    {
        // Unlike AtcWords.Altitude, the counts here are read digit by digit, so 12000 is "one two
        // thousand"; a zero base gives "zero feet".
        int thousands = feet / 1000, hundreds = feet % 1000 / 100;
        var parts = new List<string>();
        if (thousands > 0) parts.Add(AtcWords.Digits(thousands.ToString()) + " thousand");
        if (hundreds > 0) parts.Add(AtcWords.Digits(hundreds.ToString()) + " hundred");
        return (parts.Count > 0 ? string.Join(" ", parts) : "zero") + " feet";
    }

    /// <summary>ICAO's "10/08" or "M05/09" — the M prefix being below-zero in spoken weather too.</summary>
    static string Degrees(string value) =>
        (value.StartsWith('M') ? "minus " : "") + AtcWords.Digits(value.TrimStart('M'));

    static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
/// <summary>
/// F/O actions: one object carries everything the first officer's side produces — the call
/// heard, controller speech, a command, copilot speech, an alert and a cabin announcement.
/// </summary>
public sealed record FoAction(
    Heard? Call = null,         // the call as heard — the exact phrase to read back
    string? Said = null,        // controller speech
    string? Command = null,     // a radio command the copilot carries out — cruise, squawk, vector, a leg
    string? Tell = null,        // copilot speech that is not a readback
    bool Alert = false,         // an unlocked EICAS caution, or a master warning
    Cabin.Announcement? Pa = null);       // cabin speech
