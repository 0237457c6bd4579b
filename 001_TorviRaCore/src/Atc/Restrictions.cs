using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorviRa.Core.Atc;

/// Altitude and speed restrictions at SID/STAR fixes: which fix the aircraft has passed, whether it met the
/// fix's restriction, and how the restriction is spoken and shown.
public static class Restrictions
{
    public const int AltitudeLeeway = 300;
    public const int SpeedLeeway = 10;
    private const double OverheadNm = 1.5;
    private const double AbeamNm = 6.0;

    /// <summary>
    /// Legs at exactly 0,0 or with no fix name have no position to pass, so they are dropped.
    /// </summary>
    public static List<SimLeg> Fixes(IEnumerable<SimLeg> legs) =>
        legs.Where(l => (l.Lat != 0 || l.Lon != 0) && l.Fix.Length > 0).ToList();

    public static bool HasAny(IEnumerable<SimLeg> legs) => legs.Any(l => l.HasAltitude || l.SpeedKt > 0);

    /// GC distance in nm.
    public static double Distance(double lat1, double lon1, double lat2, double lon2)
    {
        double Rad(double d) => d * Math.PI / 180;
        double a = Math.Pow(Math.Sin(Rad(lat2 - lat1) / 2), 2) + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Pow(Math.Sin(Rad(lon2 - lon1) / 2), 2);
        // The factor 6880.13 is the earth's diameter in nautical miles, because the haversine
        // gives half the central angle.
        return 6880.13 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    /// The leg whose fix the aircraft has just passed, advancing the route pointer; null while approaching.
    /// A fix counts as passed when overflown, or when the distance to it starts rising again after the aircraft
    /// came within abeam range. Advancing clears the closest-approach tracker, which is per leg.
    public static SimLeg? Passed(List<SimLeg> fixes, ref int next, ref double closest, double lat, double lon)
    {
        // When the pointer is past the last fix, the route is finished and nothing more is passed.
        if (next >= fixes.Count) return null;
        // Overflying a later fix moves the pointer straight to it
        for (int k = next + 1; k < fixes.Count; k++)
        {
            // A later fix overflown means the ones between were skipped; they are never returned,
            // and the check below then runs on the new fix.
            if (Distance(lat, lon, fixes[k].Lat, fixes[k].Lon) <= OverheadNm)
            { next = k; closest = double.MaxValue; break; }
        }
        var leg = fixes[next];
        double dist = Distance(lat, lon, leg.Lat, leg.Lon);
        // Passed either overhead (1.5 nm) or once the closest approach came within 6 nm and the
        // distance has since grown by more than 0.5 nm, which keeps small jitter from counting.
        if (dist <= OverheadNm || closest <= AbeamNm && dist > closest + 0.5)
        {
            next++; closest = double.MaxValue; // past it: next fix in trail
            return leg;
        }
        // Track the closest approach only while this leg is still ahead.
        closest = Math.Min(closest, dist);
        return null;
    }

    /// How far the given altitude and speed are off the restriction, as (alt miss ft, too fast).
    /// 300 ft / 10 kt leeway: small misses are controlling, not a breach.
    public static (int AltMissFt, bool TooFast) Check(SimLeg leg, double altFt, double iasKt)
    {
        double altMiss = 0;
        if (leg.HasAltitude)
        {
            // With no second altitude, the lower bound falls back to the first altitude.
            int lo = Math.Min(leg.Alt1Ft, leg.Alt2Ft > 0 ? leg.Alt2Ft : leg.Alt1Ft);
            int hi = Math.Max(leg.Alt1Ft, leg.Alt2Ft);
            // For "at or above" and "at or below" a met restriction gives a negative miss, which
            // the leeway test below turns into 0.
            altMiss = leg.AltDesc switch
            {
                1 => Math.Abs(altFt - leg.Alt1Ft), // at
                2 => leg.Alt1Ft - altFt,           // at or above
                3 => altFt - leg.Alt1Ft,           // at or below
                _ => altFt < lo ? lo - altFt : altFt > hi ? altFt - hi : 0, // between
            };
        }
        // A miss of 300 ft or less reports as 0; speed is checked only when the fix has a limit,
        // with a 10 kt leeway (250 limit: 261 is too fast).
        return (altMiss > AltitudeLeeway ? (int)Math.Round(altMiss) : 0, leg.SpeedKt > 0 && iasKt > leg.SpeedKt + SpeedLeeway);
    }

    /// The altitude restriction in spoken form, rounded to the nearest 100 ft.
    public static string Describe(SimLeg leg, int transitionFt)
    {
        // Rounded to the nearest 100 ft before being spoken: 4950 is spoken as 5000.
        string Alt(int ft) => AtcWords.Altitude((int)Math.Round(ft / 100d) * 100, transitionFt);
        return leg.AltDesc switch
        {
            1 => "at " + Alt(leg.Alt1Ft),
            2 => "at or above " + Alt(leg.Alt1Ft),
            3 => "at or below " + Alt(leg.Alt1Ft),
            _ when leg.Alt2Ft <= 0 => "at " + Alt(leg.Alt1Ft), // no second altitude: checked as at the first
            _ => "between " + Alt(Math.Min(leg.Alt1Ft, leg.Alt2Ft)) + " and " + Alt(Math.Max(leg.Alt1Ft, leg.Alt2Ft)),
        };
    }

    /// The fix with its restrictions in short written form.
    public static string Short(SimLeg leg)
    {
        string Alt(int ft) => ft.ToString("#,0", CultureInfo.InvariantCulture) + " ft";
        var parts = new List<string>();
        if (leg.HasAltitude)
        {
            parts.Add(leg.AltDesc switch
            {
                1 => "at " + Alt(leg.Alt1Ft),
                2 => "at or above " + Alt(leg.Alt1Ft),
                3 => "at or below " + Alt(leg.Alt1Ft),
                _ when leg.Alt2Ft <= 0 => "at " + Alt(leg.Alt1Ft),
                _ => Alt(Math.Min(leg.Alt1Ft, leg.Alt2Ft)) + " to " + Alt(Math.Max(leg.Alt1Ft, leg.Alt2Ft)),
            });
        }
        if (leg.SpeedKt > 0)
            parts.Add($"{leg.SpeedKt} kt or less");
        return leg.Fix + (parts.Count > 0 ? " " + string.Join(", ", parts) : "");
    }

    /// A fix name as spoken: short names and names with digits are spelled out, others read as a word.
    public static string SpokenFix(string fix)
    {
        // Names with digits or of three characters or fewer are spelled character by character,
        // with digits in radio form.
        if (fix.Any(char.IsDigit) || fix.Length <= 3)
            return string.Join(" ", fix.Select(c => char.IsDigit(c) ? AtcWords.Digits(c.ToString()) : char.ToUpperInvariant(c).ToString()));
        // Needs at least one character; an empty name would throw here.
        return char.ToUpperInvariant(fix[0]) + fix[1..].ToLowerInvariant();
    }
}
