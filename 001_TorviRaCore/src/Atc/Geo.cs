/*
 * Spherical-earth helpers that take and return angles in degrees and distances in nautical miles
 * on a sphere of radius EarthNm. Rad converts degrees to radians only for the trig inside, and
 * every result comes back in degrees.
 */
namespace TorviRa.Core.Atc;

// Great-circle maths, good enough for traffic that's never more than a few
// hundred miles from each other.
public static class Geo
{
    private const double EarthNm = 3440.065;

    public static double Rad(double d) => d * Math.PI / 180;

    public static double Distance(double lat1, double lon1, double lat2, double lon2)
    {
        var a = (Math.Pow(Math.Sin(Rad(lat2 - lat1) / 2), 2) +
            (Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Pow(Math.Sin(Rad(lon2 - lon1) / 2), 2)));
        // The Min(1, ...) guard stops rounding from pushing the Asin argument past 1 on nearly
        // opposite points, which would give NaN.
        return 2 * EarthNm * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    public static double Bearing(double lat1, double lon1, double lat2, double lon2)
    {
        var y = Math.Sin(Rad(lon2 - lon1)) * Math.Cos(Rad(lat2));
        var x = (Math.Cos(Rad(lat1)) * Math.Sin(Rad(lat2))) -
            (Math.Sin(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Cos(Rad(lon2 - lon1)));
        // Adding 360 before the modulo maps Atan2's -180..180 onto 0..360.
        return ((Math.Atan2(y, x) * 180 / Math.PI) + 360) % 360;
    }

    public static (double Lat, double Lon) Along(double lat, double lon, double bearing, double nm)
    {
        var delta = nm / EarthNm;
        var b = Rad(bearing);
        var lat2 = Math.Asin((Math.Sin(Rad(lat)) * Math.Cos(delta)) + (Math.Cos(Rad(lat)) * Math.Sin(delta) * Math.Cos(b)));
        var lon2 = Rad(lon) + Math.Atan2(
            Math.Sin(b) * Math.Sin(delta) * Math.Cos(Rad(lat)),
            Math.Cos(delta) - (Math.Sin(Rad(lat)) * Math.Sin(lat2)));
        return (lat2 * 180 / Math.PI, lon2 * 180 / Math.PI);
    }

    /// <summary>
    /// Signed shortest turn in [-180, 180). For example, from 350 to 10: -340 % 360 is -340, adding
    /// 540 gives 200, and subtracting 180 gives 20, a right turn of 20.
    /// </summary>
    public static double Turn(double from, double to) => ((((to - from) % 360) + 540) % 360) - 180;
}
