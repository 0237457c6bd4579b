/*
 * Turns the simulator's traffic text into TrafficInfo records and builds the spoken callsign for
 * each aircraft. Parse rejects the whole text when the TRAFFIC header or END line is missing, but
 * skips single aircraft lines that are malformed or have no callsign that can be spoken. Spoken
 * uses the airline telephony with the flight number when both exist, and otherwise spells out the
 * ATC callsign character by character.
 */
using System.Globalization;

namespace TorviRa.Core.Atc;

/// <summary>Parser for the simulator's traffic exchange: a TRAFFIC header,
/// one aircraft per line as pipe-separated fields, and an END line.</summary>
public static class SimTrafficFile
{
    public static List<TrafficInfo>? Parse(string text)
    {
        // Line endings are made uniform and blank lines are dropped, so a trailing newline still
        // leaves END as the last entry.
        var lines = text.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 2 || !lines[0].StartsWith("TRAFFIC ", StringComparison.Ordinal) || lines[^1] != "END")
            return null;
        var traffic = new List<TrafficInfo>();
        foreach (var line in lines[1..^1])
        {
            var f = line.Split('|');
            // A line with fewer than 13 fields, or with any unparsable id or number, is skipped
            // rather than failing the whole file.
            if (f.Length < 13 || !uint.TryParse(f[0], out var id)
                || !Num(f[4], out var lat) || !Num(f[5], out var lon) || !Num(f[6], out var alt)
                || !Num(f[7], out var vs) || !Num(f[8], out var speed) || !Num(f[10], out var rssi))
                continue;
            var atcId = Text(f[1]);
            var airline = Text(f[2]);
            // Only letters and digits of the flight number are kept, so "12-3A" becomes "123A".
            var number = new string(Text(f[3]).Where(char.IsLetterOrDigit).ToArray());
            var spoken = Spoken(airline, number, atcId);
            if (spoken.Length == 0) continue;
            var display = airline.Length > 0 && number.Length > 0 ? $"{airline} {number}" : atcId;
            // The id becomes negative: 0 gives -1 and 5 gives -6. The cap at int.MaxValue - 1
            // stops the cast and negation from overflowing. The doubles are truncated toward zero.
            traffic.Add(new TrafficInfo(-((int)Math.Min(id, int.MaxValue - 1)) - 1, display, lat, lon,
                (int)alt, (int)speed, (int)vs, f[9] == "1", Icao(f[11]), Icao(f[12]), "", spoken, (int)rssi));
        }
        return traffic;
    }

    static bool Num(string s, out double value) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    static string Text(string s) => s.Replace('_', ' ').Trim();

    /// <summary>
    /// Only codes of 3 or 4 letters or digits are kept, in upper case. Anything else becomes empty.
    /// </summary>
    static string Icao(string s) =>
        s.Length is >= 3 and <= 4 && s.All(char.IsLetterOrDigit) ? s.ToUpperInvariant() : "";

    /// <summary>The spoken callsign: airline telephony with the flight
    /// number, otherwise the ATC callsign spelt out.</summary>
    public static string Spoken(string airline, string number, string atcId)
    {
        var tel = new string(airline.Where(c => char.IsAsciiLetter(c) || c == ' ').ToArray()).Trim();
        if (tel.Length > 0 && number.Length > 0)
        {
            var digits = AtcWords.Digits(number);
            var letters = string.Join(" ", number.Where(char.IsAsciiLetter).Select(c => Letter(c)));
            return $"{CultureInfo.InvariantCulture.TextInfo.ToTitleCase(tel.ToLowerInvariant())} {digits} {letters}".Trim();
        }
        return string.Join(" ", atcId.Where(char.IsAsciiLetterOrDigit)
            .Select(c => char.IsDigit(c) ? AtcWords.Digits(c.ToString()) : Letter(c)));
    }

    static string Letter(char c)
    {
        // The index is computed as 'A' = 0, so callers pass only ASCII letters.
        var w = Understand.Alphabet[char.ToUpperInvariant(c) - 'A'];
        return char.ToUpperInvariant(w[0]) + w[1..];
    }
}

/// <summary>A spoken exchange the simulator generated for one aircraft.</summary>
public sealed record AiExchange(Station Station, string Atc, string Pilot, int TrafficId);
