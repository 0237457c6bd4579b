namespace TorviRa.Core.Cabin;

/// <summary>A passenger in a seat. Class holds the seat's class by name, as CabinClass.Name.</summary>
public sealed record Passenger(string Name, string Seat, string Class, Trait Trait);

/// <summary>A member of the cabin crew and the voice they speak in.</summary>
public sealed record CrewMember(string Name, string Role, string Voice);

/// <summary>A class of seats. Letters are the seat letters across one row, aisle to aisle.</summary>
public sealed record CabinClass(string Code, string Name, int Seats, string Letters);

/// <summary>The cabin's classes from the front, and the size of its crew.</summary>
public sealed record CabinLayout(IReadOnlyList<CabinClass> Classes, int Crew)
{
    /// <summary>Every seat in the cabin.</summary>
    public int Seats => Classes.Sum(c => c.Seats);
}

/// <summary>
/// Stock cabins by ICAO type, and the site's own classes laid out as seats.
/// </summary>
public static class CabinLayouts
{
    // Business and economy seats of the stock cabins. A type not listed gets a 180-seat narrow body.
    private static readonly Dictionary<string, (int Business, int Economy)> Stock = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A319"] = (8, 126), ["A320"] = (12, 162), ["A20N"] = (12, 162), ["A321"] = (16, 184), ["A21N"] = (16, 184),
        ["B737"] = (8, 132), ["B738"] = (12, 168), ["B38M"] = (12, 168), ["B739"] = (16, 172), ["B752"] = (16, 184),
        ["E175"] = (0, 76), ["E190"] = (0, 100), ["E195"] = (0, 120), ["CRJ9"] = (0, 90), ["AT76"] = (0, 70),
        ["DH8D"] = (0, 78), ["A332"] = (30, 238), ["A339"] = (30, 257), ["A359"] = (42, 273), ["B788"] = (28, 214),
        ["B789"] = (42, 236), ["B77W"] = (42, 354), ["B744"] = (52, 364), ["A388"] = (76, 424),
    };

    private static readonly HashSet<string> Regional = new(StringComparer.OrdinalIgnoreCase) { "E175", "E190", "E195", "CRJ9", "AT76", "DH8D" };
    private static readonly HashSet<string> Wide = new(StringComparer.OrdinalIgnoreCase) { "A332", "A339", "A359", "B788", "B789", "B77W", "B744", "A388" };

    /// <summary>The stock cabin of the type, with at least <paramref name="passengers"/> seats.</summary>
    public static CabinLayout For(string type, int passengers)
    {
        var (business, economy) = Stock.GetValueOrDefault(type.Trim(), (12, 168));
        // A load bigger than the stock cabin gets more economy seats, so nobody is left standing.
        economy = Math.Max(economy, passengers - business);
        return Build(type, [("J", "Business", business), ("Y", "Economy", economy)], 0);
    }

    /// <summary>The site's classes as a layout. The site sends no seat letters, so the type's are used.</summary>
    public static CabinLayout FromSite(string type, IEnumerable<(string Code, string Name, int Seats)> classes, int crew) =>
        Build(type, classes, crew);

    private static CabinLayout Build(string type, IEnumerable<(string Code, string Name, int Seats)> classes, int crew)
    {
        type = type.Trim();
        var (premium, standard) = Wide.Contains(type) ? ("ADGK", "ABCDEFGHK")
            : Regional.Contains(type) ? ("ACD", "ACDF") : ("ACDF", "ABCDEF");
        var list = classes.Where(c => c.Seats > 0)
            .Select(c => new CabinClass(c.Code, c.Name, c.Seats, c.Code is "F" or "J" ? premium : standard)).ToList();
        // Without a crew size from the site, one crew member per 50 seats, and never fewer than one.
        return new CabinLayout(list, crew > 0 ? crew : Math.Max(1, (list.Sum(c => c.Seats) + 49) / 50));
    }
}
