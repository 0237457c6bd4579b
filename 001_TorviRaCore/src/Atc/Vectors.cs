namespace TorviRa.Core.Atc;

public enum VectorLeg
{
    None,
    Downwind,
    Base,
    Intercept,
}

// Where the airliner actually is relative to its own final, and which leg
// the script holds it on.
public static class Vectors
{
    /// <summary>
    /// Where the capture band around the final starts widening: 15 nm out, it reaches 2 nm either
    /// side.
    /// </summary>
    public const double JoinOut = 11;
    public const double DownwindSide = 5;

    /// <summary>
    /// The leg limits count from here: 13 to 19 nm out is the base band, and 36 is the far limit
    /// for turning off downwind.
    /// </summary>
    private const double Base = 12;

    public static VectorLeg Leg(FinalCourse final, double lat, double lon, VectorLeg current, bool extend = false)
    {
        var (x, y) = final.Relative(lat, lon);
        // Legs only move forward. Intercept is kept, Base never returns to Downwind, and inside 8
        // nm of the threshold the leg is always Intercept.
        if (current == VectorLeg.Downwind && x < Base + 24 && Geo.Distance(final.Lat, final.Lon, lat, lon) >= 8)
        {
            if (extend)
            {
                return VectorLeg.Downwind;
            }
            if (x > Base + 7)
            {
                // Within 3 nm of the centreline, base is skipped.
                return Math.Abs(y) <= 3 ? VectorLeg.Intercept : VectorLeg.Base;
            }
        }

        // "Close enough to do it now": crossing the final (or near it)
        // resolves the leg without waiting for the controller's next fix.
        var closeToFinal = current is VectorLeg.None &&
            x >= Base + 1 &&
            Math.Abs(y) <= Math.Max(1.5, (x - JoinOut) * 0.5);
        if (current is VectorLeg.Intercept || closeToFinal || Geo.Distance(final.Lat, final.Lon, lat, lon) < 8)
        {
            return VectorLeg.Intercept;
        }

        // An aircraft exactly on the centreline counts as being on the right.
        var join = final.Point(15, (y >= 0 ? 1 : -1) * DownwindSide);

        return current is VectorLeg.Base || Geo.Distance(lat, lon, join.Lat, join.Lon) <= 2.5 ||
            (current is VectorLeg.None or VectorLeg.Downwind && x is >= Base + 1 and <= Base + 7)
            ? (Math.Abs(y) <= 3 ? VectorLeg.Intercept : VectorLeg.Base)
            : VectorLeg.Downwind;
    }

    // The bearing from the aircraft to the point its leg is headed for: the
    // downwind join on its own side, the centreline abeam it (no closer than
    // 12 nm) on base, or a point ahead on the centreline to intercept; once
    // established, the final course itself.
    public static double Bearing(FinalCourse final, double lat, double lon, VectorLeg leg)
    {
        var (x, y) = final.Relative(lat, lon);
        var side = y >= 0 ? 1 : -1;
        // 1.73 is about tan 60°, so the intercept crosses the centreline at 30°: 4 nm off at 20 nm
        // out aims 13.1 nm out. None takes this branch too.
        var target = leg switch
        {
            VectorLeg.Downwind => final.Point(15, side * DownwindSide),
            VectorLeg.Base => final.Point(Math.Max(x, 12), 0),
            _ => final.Point(Math.Max(6, x - (Math.Abs(y) * 1.73)), 0),
        };
        // Within 0.3 nm of the centreline it flies the final course outright.
        return leg is VectorLeg.Intercept && Math.Abs(y) < 0.3
            ? final.Course
            : Geo.Bearing(lat, lon, target.Lat, target.Lon);
    }
}
