/*
 * Builds a repeatable cast for one flight: the flight, date and aircraft type are hashed into a
 * seed, and one Random made from it drives the crew, which seats are taken, and every name and
 * trait. All draws share that generator, so crew are made before passengers, and adding or moving
 * any draw changes everyone generated after it.
 */
using TorviRa.Core.Voice;

namespace TorviRa.Core.Cabin;

/// <summary>
/// The people in the cabin. We don't know real passenger names, so invented ones are used;
/// it's plenty for flavour, and it's quite clearly not anyone's real details.
/// </summary>
public sealed class CabinPeople
{
    public IReadOnlyList<Passenger> Passengers { get; }
    public IReadOnlyList<CrewMember> Crew { get; }
    public CabinLayout Layout { get; }
    /// <summary>
    /// Always present, because MakeCrew adds the purser first whatever the crew size.
    /// </summary>
    public CrewMember Purser => Crew[0];

    public CabinPeople(string flight, DateOnly date, string type, int passengers,
        CabinLayout? layout = null)
    {
        var random = new Random(Seed($"{flight}|{date:yyyy-MM-dd}|{type}"));
        Layout = layout ?? CabinLayouts.For(type, passengers);
        Crew = MakeCrew(random, Layout.Crew);
        // A count above the layout's seats is cut to the seat count, and a negative one to zero.
        Passengers = MakePassengers(random, Layout, Math.Clamp(passengers, 0, Layout.Seats));
    }

    /// <summary>FNV-1a, so the same flight and date always give the same people and voices.</summary>
    public static int Seed(string text)
    {
        // Needed both to cast the offset basis, which is above int.MaxValue, and to let each
        // multiply wrap in 32 bits. Whole UTF-16 characters are XORed in, not bytes.
        unchecked
        {
            var hash = (int)2166136261;
            foreach (var c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }

    /// <summary>
    /// Rows run on from 1 across all classes. A class can end partway through a row: 5 seats with
    /// letters ABCD give 1A to 1D and 2A, and the next class starts at row 3.
    /// </summary>
    public static List<(string Seat, int Row, char Letter, CabinClass Class)> AllSeats(CabinLayout layout)
    {
        var seats = new List<(string, int, char, CabinClass)>();
        var row = 1;

        foreach (var cabinClass in layout.Classes)
        {
            for (var n = 0; n < cabinClass.Seats; row++)
                foreach (var letter in cabinClass.Letters)
                    if (n++ < cabinClass.Seats)
                        seats.Add(($"{row}{letter}", row, letter, cabinClass));
        }

        return seats;
    }

    /// <summary>Boarding order: premium cabins first from the front, then everyone else back to front.</summary>
    public IReadOnlyList<Passenger> BoardingOrder()
    {
        // Premium means a class coded F or J, matched to passengers by class name. Negating the
        // row puts everyone else back to front, and the stable sort keeps same-row passengers in
        // seat order.
        var premium = Layout.Classes.Where(c => c.Code is "F" or "J")
            .Select(c => c.Name).ToHashSet();
        return Passengers
            .OrderBy(p => premium.Contains(p.Class) ? 0 : 1)
            .ThenBy(p => premium.Contains(p.Class) ? Row(p) : -Row(p)).ToList();
    }

    private static string Name(Random random) =>
        Given[random.Next(Given.Length)] + " " + Family[random.Next(Family.Length)];

    private static List<CrewMember> MakeCrew(Random random, int size)
    {
        var crew = new List<CrewMember> { new(Name(random), "Purser", CabinVoices.Purser) };
        // A random sort key shuffles the crew voices. Crew after the purser take them in turn,
        // wrapping round when there are more crew than voices.
        var voices = CabinVoices.Crew.OrderBy(_ => random.Next()).ToList();
        for (var i = 1; i < size; i++)
            crew.Add(new CrewMember(Name(random), "Cabin crew", voices[(i - 1) % voices.Count]));
        return crew;
    }

    private static List<Passenger> MakePassengers(Random random, CabinLayout layout, int count)
    {
        var seats = AllSeats(layout).Select(s => (s.Seat, s.Class)).ToList();
        // The seats with the lowest random keys get passengers. Premium keys reach 1.3 rather than
        // 1.0, so those seats fill less often. Names and traits are drawn only after the re-sort,
        // seat by seat.
        return seats.OrderBy(s => random.NextDouble() * (s.Class.Code is "F" or "J" ? 1.3 : 1.0))
            .Take(count).ToList()
            .OrderBy(s => seats.IndexOf(s))                    // seat order again
            .Select(s => new Passenger(Name(random), s.Seat, s.Class.Name, PickTrait(random, s.Class.Code)))
            .ToList();
    }

    /// <summary>Most passengers have nothing memorable about them; a few really do, which is the fun part.</summary>
    private static Trait PickTrait(Random random, string cabin)
    {
        // Cumulative bands. In F or J: 45% business, 20% frequent flyer, 7% connection and 28%
        // none. Elsewhere: 8% nervous, 12% family, 8% connection, 8% frequent flyer and 6%
        // business.
        var f = random.NextDouble();
        if (cabin is "F" or "J")
            return f < 0.45 ? Trait.Business :
                   f < 0.65 ? Trait.FrequentFlyer :
                   f < 0.72 ? Trait.Connection : Trait.None;
        return f < 0.08 ? Trait.Nervous :
               f < 0.20 ? Trait.Family :
               f < 0.28 ? Trait.Connection :
               f < 0.36 ? Trait.FrequentFlyer :
               f < 0.42 ? Trait.Business : Trait.None;
    }

    private static readonly string[] Given = { "Amelia", "Oliver", "Isla", "George", "Ava", "Noah", "Mia",
        "Leo", "Freya", "Arthur", "Sophie", "Harry", "Grace", "Jack", "Aisha", "Omar", "Priya", "Arjun",
        "Mei", "Wei", "Yuki", "Kenji", "Sofia", "Mateo", "Lucia", "Diego", "Chloe", "Lucas", "Emma",
        "Liam", "Fatima", "Yusuf", "Zara", "Ethan", "Hannah", "Daniel", "Ella", "Samuel", "Ruby", "Thomas",
        "Aino", "Eero", "Ingrid", "Lars", "Anna", "Mikko", "Nora", "Elias", "Olivia", "James", "Chiara",
        "Marco", "Amara", "Kwame" };
    private static readonly string[] Family = { "Smith", "Jones", "Taylor", "Brown", "Williams", "Wilson",
        "Johnson", "Davies", "Patel", "Khan", "Singh", "Ahmed", "Chen", "Wang", "Li", "Tanaka", "Suzuki",
        "Garcia", "Rodriguez", "Martinez", "Rossi", "Bianchi", "Muller", "Schmidt", "Virtanen",
        "Korhonen", "Nieminen", "Hansen", "Larsen", "Nielsen", "Okafor", "Mensah", "O'Brien", "Murphy",
        "Kelly", "Novak", "Kowalski", "Dubois", "Martin", "Silva", "Santos", "Cohen", "Evans", "Thomas",
        "Roberts", "Walker", "Wright" };
    /// <summary>
    /// Takes the seat's leading digits as its row, so "14C" gives row 14.
    /// </summary>
    internal static int Row(Passenger p) => int.Parse(new string(p.Seat.TakeWhile(char.IsDigit).ToArray()));
}
