using System.Globalization;
using System.Text.RegularExpressions;

namespace TorviRa.Core.Atc;

/// <summary>Which runway is in use. Which end you fly to is one of two: landing makes you face into the wind.</summary>
public static class Runways
{
    /// <summary>Both ends of every open runway.</summary>
    public static IReadOnlyList<RunwayEnd> Ends(AirportInfo airport)
    {
        var ends = new List<RunwayEnd>();
        // A name such as "17L/35R" gives two ends; a closed runway, or a half that does not parse,
        // contributes nothing.
        ends.AddRange(from r in airport.Runways
                      where !r.Closed
                      from n in r.Name.Split('/')
                      select End(n, r.LengthFt) into e
                      where e is not null
                      select e);
        return ends;
    }
    /// <summary>"17L" to runway 17, heading 170, with the length of the runway.</summary>
    public static RunwayEnd? End(string name, int lengthFt = 0)
    {
        // Only a one- or two-digit number with an optional L, R or C is accepted; any other end
        // name yields null and is skipped by Ends.
        Match m = Regex.Match(name.Trim().ToUpperInvariant(), "^(\\d{1,2})([LRC]?)$");
        if (!m.Success)
        {
            return null;
        }
        int n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        // Numbers outside 1 to 36 cannot be a runway and are dropped; the name is padded to two
        // digits so "9" and "09" come out as the same end.
        return n < 1 || n > 36 ? null : new RunwayEnd(n.ToString("00", CultureInfo.InvariantCulture) + m.Groups[2].Value, n * 10, lengthFt);
    }
    /// <summary>The runway to use: of the ends long enough (or all, if none is), the one with the most headwind in steps of 5 kt, then the longest; with no usable wind simply the longest.</summary>
    public static RunwayEnd? InUse(AirportInfo airport, Wind? wind, int minLengthFt = 0)
    {
        IReadOnlyList<RunwayEnd> usable = Ends(airport);
        List<RunwayEnd> ends = (from e in usable
                                where e.LengthFt >= minLengthFt
                                select e).ToList();
        // When no end meets the minimum length, every open end stays a candidate rather than none;
        // null comes back only when the airport has no open runway that parses.
        if (ends.Count == 0)
        {
            ends = usable.ToList();
        }
        if (ends.Count == 0)
        {
            return null;
        }
        if (wind is null || wind.Calm || !wind.Direction.HasValue)
        {
            // With no direction to weigh, the longest end is taken and ties go to the lowest name
            // in ordinal order, so the same runway comes back every time.
            return ends.OrderByDescending((RunwayEnd e) => e.LengthFt).ThenBy((RunwayEnd e) => e.Name, StringComparer.Ordinal).First();
        }
        // Headwind is rounded to steps of 5 kt so that ends within a couple of knots of each other
        // tie and the longer one wins; with 8 kt from 240, 24 (8.0 → 2) and 27 (6.9 → 1) differ,
        // but 24 at 8.0 and 25 at 7.9 both count as 2.
        return ends.OrderByDescending((RunwayEnd e) => Math.Round(Headwind(e.Heading, wind) / 5.0)).ThenByDescending((RunwayEnd e) => e.LengthFt).ThenBy((RunwayEnd e) => e.Name, StringComparer.Ordinal).First();
    }
    /// <summary>The wind along a heading: how much of it is in your face going that way. Negative is a tailwind.</summary>
    public static double Headwind(int heading, Wind wind)
    {
        // A missing direction counts as 0 only long enough to be returned as no headwind below; it
        // never enters the cosine.
        int d = wind.Direction ?? 0;
        if (!wind.Direction.HasValue)
        {
            return 0.0;
        }
        // The cosine of the angle between wind and heading: wind 200 at 10 kt on heading 170 gives
        // 10 × cos 30° ≈ 8.7; a wind from straight behind gives −10.
        return wind.Speed * Math.Cos((d - heading) * Math.PI / 180.0);
    }
    /// <summary>The wind out of a METAR ("VRB" and calm meaning no direction).</summary>
    public static Wind? WindOf(string? metar)
    {
        if (metar is null)
        {
            return null;
        }
        // Only the first wind group matched in the report is read; a report without one yields
        // null, not a calm wind.
        Match m = Regex.Match(metar, "\\b(\\d{3}|VRB)(\\d{2,3})(?:G(\\d{2,3}))?(KT|MPS)\\b");
        if (!m.Success)
        {
            return null;
        }
        // Metres per second are turned into knots at 1.944 per m/s, so 05MPS becomes a speed of 10
        // kt.
        double k = ((m.Groups[4].Value == "MPS") ? 1.944 : 1.0);
        int? dir = m.Groups[1].Value == "VRB" ? null : int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        int speed = (int)Math.Round(int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * k);
        int? gust = m.Groups[3].Success ? (int)Math.Round(int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) * k) : null;
        // "00000KT" is calm: its direction is dropped so no headwind is worked out from it.
        return new Wind((dir == 0 && speed == 0) ? null : dir, speed, gust);
    }
    /// <summary>The pressure group of a METAR as its four digits, and whether it is an altimeter setting (A) rather than QNH (Q).</summary>
    public static (int hPa, bool Inhg)? PressureOf(string? metar)
    {
        if (metar is null)
        {
            return null;
        }
        Match m = Regex.Match(metar, "\\b([QA])(\\d{4})\\b");
        if (!m.Success)
        {
            return null;
        }
        // The four digits are returned as written and are not converted: "A2992" gives 2992 with
        // the flag set, "Q1013" gives 1013 hPa.
        return (int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), m.Groups[1].Value == "A");
    }
}
