namespace TorviRa.Core.Atc;

// A runway's final: the threshold (half the runway's length back from the
// sim's runway point, against the landing course), the true landing course,
// and the magnetic variation that goes with it. Without sim runway data it
// falls back to the airport's reference point and the designator's heading.
public sealed record FinalCourse(double Lat, double Lon, double Course, double Variation)
{
    /// <summary>
    /// Null only when no sim runway matches and the designator gives no heading either.
    /// </summary>
    public static FinalCourse? For(string runway, SimAirport? sim, AirportInfo airport)
    {
        foreach (var data in sim?.Runways ?? [])
        {
            var primary = data.Primary == runway;
            if (!primary && data.Secondary != runway)
            {
                continue;
            }

            // The secondary end lands the opposite way, so a heading of 87 gives a course of 267.
            var course = (data.Heading + (primary ? 0 : 180)) % 360;
            // Half the length in feet over 6,076.12 ft per nm: a 10,000 ft runway puts the
            // threshold 0.82 nm back.
            var (lat, lon) = Geo.Along(data.Lat, data.Lon, course + 180, data.LengthFt / 2 / 6076.12);
            return new FinalCourse(lat, lon, course, VariationOf(course, runway, sim!.MagVar));
        }

        var end = Runways.End(runway);
        // Without sim data the variation is zero, so magnetic headings read the same as true ones.
        return end is null ? null : new FinalCourse(airport.Latitude, airport.Longitude, end.Heading % 360, 0);
    }

    // Picks the sign of the variation that brings the true course closest to
    // the runway designator's heading.
    private static double VariationOf(double trueCourse, string runway, double magVar)
    {
        var end = Runways.End(runway);
        double Off(double variation) => Math.Abs(Geo.Turn(trueCourse - variation, end!.Heading));
        // Off runs only after the null check. A tie keeps the sim's sign. True 267, variation 3,
        // designator 270: -3 leaves it 0 off, so -3 wins.
        return end is null ? 0 : Off(magVar) <= Off(-magVar) ? magVar : -magVar;
    }

    // +x is out along the extended centreline, away from the threshold; +y is
    // to the right of it, looking outbound.
    public (double X, double Y) Relative(double lat, double lon)
    {
        var distance = Geo.Distance(Lat, Lon, lat, lon);
        var angle = Geo.Rad(Geo.Bearing(Lat, Lon, lat, lon) - (Course + 180));
        return (distance * Math.Cos(angle), distance * Math.Sin(angle));
    }

    // Up the extended centreline; sideNm is how far off it, on the traffic's
    // side (negative is left of it).
    public (double Lat, double Lon) Point(double outNm, double sideNm)
    {
        var (beyondLat, beyondLon) = Geo.Along(Lat, Lon, Course + 180, outNm);
        return Geo.Along(beyondLat, beyondLon, Course + 180 + 90, sideNm);
    }

    // The magnetic heading for a true bearing, rounded to the nearest five,
    // with north read as 360.
    public int Magnetic(double trueBearing)
    {
        // Math.Round rounds halves to even, so 12.5 gives 10 and 17.5 gives 20. 358 rounds to 360,
        // which % 360 makes 0 and the next line reads as 360.
        var course = (int)(Math.Round((((trueBearing - Variation) % 360) + 360) % 360 / 5) * 5) % 360;
        return course == 0 ? 360 : course;
    }
}
