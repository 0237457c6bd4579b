// The tracker site's stand-in: what the airline holds, its types, ranks, hubs, fleet, routes,
// length bands and airports, which every area of the Site works its answers out from.
using TorviRa.Core;
using TorviRa.Core.Atc;

namespace TorviRa.Stubs;

internal sealed partial class Site
{
    /// <summary>An aircraft type: how far and fast it flies, and the runway it needs.</summary>
    internal sealed record PlaneType(string Code, string Name, int Group, int ReachNm, int SpeedKt, int MinRunwayFt);

    /// <summary>A rank, the hours it needs and the types it unlocks; a captain may share the cockpit.</summary>
    internal sealed record Rank(string Name, int MinHours, bool Captain, params string[] Types);

    internal sealed record Hub(int Id, string Ident);

    internal sealed record Route(int Id, string Flight, string From, string To, string Type);

    /// <summary>An aircraft of the fleet: its home hub, where it stands, whether it is free, and its hours.</summary>
    internal sealed partial class Plane
    {
        public required int Id;
        public required string Registration, Name, Type, Hub, At;
        // "available", "booked" or "flying".
        public string Status = "available";
        public double Hours;
        // The airframe hours at which it is due its next maintenance check.
        public int MaintenanceHours = 500;
    }

    /// <summary>A length band a pilot picks a leg by, with the distances it covers.</summary>
    internal sealed record Band(string Key, string Label, int MinNm, int MaxNm);

    private static readonly Dictionary<string, PlaneType> Types = new PlaneType[]
    {
        new("A320", "Airbus A320", 1, 3000, 450, 6500),
        new("B738", "Boeing 737-800", 1, 2900, 450, 7000),
        new("A333", "Airbus A330-300", 2, 6000, 470, 8000),
    }.ToDictionary(t => t.Code);

    // The airline's ranks, lowest first.
    private static readonly Rank[] Ranks =
    [
        new("Second Officer", 0, false, "A320"),
        new("First Officer", 10, false, "B738"),
        new("Captain", 50, true, "A333"),
    ];

    private static readonly Hub[] Hubs = [new(1, "EGLL"), new(2, "EGCC")];

    private static readonly Band[] Bands =
    [
        new("short", "Short (under 500 nm)", 0, 500),
        new("medium", "Medium (500 to 1500 nm)", 500, 1500),
        new("long", "Long (over 1500 nm)", 1500, int.MaxValue),
    ];

    private readonly List<Plane> _fleet =
    [
        new() { Id = 1, Registration = "G-TVRA", Name = "City of London", Type = "A320", Hub = "EGLL", At = "EGLL", Hours = 1210, MaintenanceHours = 1500 },
        new() { Id = 2, Registration = "G-TVRB", Name = "", Type = "B738", Hub = "EGLL", At = "EGLL", Hours = 860, MaintenanceHours = 1000 },
        new() { Id = 3, Registration = "G-TVRC", Name = "Spirit of Manchester", Type = "A320", Hub = "EGCC", At = "EGCC", Hours = 2045, MaintenanceHours = 2500 },
        new() { Id = 4, Registration = "G-TVRD", Name = "", Type = "A333", Hub = "EGLL", At = "EGLL", Hours = 3320, MaintenanceHours = 3500 },
        new() { Id = 5, Registration = "G-TVRE", Name = "", Type = "B738", Hub = "EGCC", At = "EGPH", Hours = 498 },
        new() { Id = 6, Registration = "G-TVRF", Name = "", Type = "A320", Hub = "EGLL", At = "EGLL", Hours = 120 },
    ];

    private static readonly List<Route> _routes =
    [
        new(1, "TVR101", "EGLL", "EGPH", "A320"),
        new(2, "TVR102", "EGPH", "EGLL", "A320"),
        new(3, "TVR201", "EGLL", "EGCC", "B738"),
        new(4, "TVR202", "EGCC", "EGLL", "B738"),
        new(5, "TVR301", "EGLL", "LEMD", "A320"),
        new(6, "TVR302", "LEMD", "EGLL", "A320"),
        new(7, "TVR401", "EGLL", "KJFK", "A333"),
        new(8, "TVR402", "KJFK", "EGLL", "A333"),
        new(9, "TVR501", "EGCC", "EIDW", "B738"),
        new(10, "TVR502", "EIDW", "EGCC", "B738"),
    ];

    // Wind, visibility, temperatures and pressure the weather is made from.
    internal sealed record Wx(int WindFrom, int WindKt, int Temp, int Dew, int Qnh);

    private readonly Dictionary<string, (AirportInfo Info, Wx Wx)> _airports = new[]
    {
        (new AirportInfo("EGLL", "London Heathrow", "GB", 51.4706, -0.461941, 83,
            [new("09L/27R", 12799, false), new("09R/27L", 12008, false)],
            Frequencies("128.075", "121.980", "121.900", "118.500", "134.975", "119.725", "127.425")),
            new Wx(250, 12, 14, 8, 1016)),
        (new AirportInfo("EGPH", "Edinburgh", "GB", 55.9500, -3.372500, 136,
            [new("06/24", 8386, false)],
            Frequencies("131.355", "121.755", "121.755", "118.705", "121.205", "121.205", "124.830")),
            new Wx(240, 16, 11, 6, 1012)),
        (new AirportInfo("EGPF", "Glasgow", "GB", 55.8719, -4.433060, 26,
            [new("05/23", 8743, false)],
            Frequencies("129.580", "121.705", "121.705", "118.805", "119.100", "119.100", "124.830")),
            new Wx(230, 18, 11, 7, 1011)),
        (new AirportInfo("EGCC", "Manchester", "GB", 53.3537, -2.274950, 257,
            [new("05L/23R", 10000, false), new("05R/23L", 10007, false)],
            Frequencies("128.175", "121.700", "121.850", "118.625", "118.575", "118.575", "133.800")),
            new Wx(260, 10, 13, 9, 1014)),
        (new AirportInfo("EIDW", "Dublin", "IE", 53.4213, -6.270070, 242,
            [new("10R/28L", 8652, false), new("10L/28R", 10236, false)],
            Frequencies("124.525", "121.875", "121.800", "118.600", "119.550", "119.550", "129.175")),
            new Wx(270, 14, 12, 8, 1013)),
        (new AirportInfo("EHAM", "Amsterdam Schiphol", "NL", 52.3086, 4.763890, -11,
            [new("18R/36L", 12467, false), new("06/24", 11483, false)],
            Frequencies("132.975", "121.975", "121.800", "118.100", "119.055", "121.200", "124.880")),
            new Wx(220, 15, 13, 9, 1015)),
        (new AirportInfo("LEMD", "Madrid Barajas", "ES", 40.4719, -3.562640, 1998,
            [new("14L/32R", 11482, false), new("18R/36L", 13451, false)],
            Frequencies("118.250", "121.650", "121.700", "118.150", "127.500", "127.100", "133.150")),
            new Wx(200, 8, 22, 9, 1019)),
        (new AirportInfo("KJFK", "New York John F Kennedy", "US", 40.6398, -73.778900, 13,
            [new("04L/22R", 12079, false), new("13R/31L", 14511, false)],
            Frequencies("128.725", "135.050", "121.900", "119.100", "135.900", "132.400", "125.700")),
            new Wx(310, 11, 9, 2, 1021)),
    }.ToDictionary(a => a.Item1.Ident, a => (a.Item1, a.Item2));

    private static Dictionary<string, string> Frequencies(string atis, string delivery, string ground, string tower,
        string departure, string approach, string centre)
        => new()
        {
            ["atis"] = atis, ["delivery"] = delivery, ["ground"] = ground, ["tower"] = tower,
            ["departure"] = departure, ["approach"] = approach, ["centre"] = centre,
        };

    /// <summary>The rank of that name, and its place lowest first.</summary>
    private static int RankIndex(string name) => Array.FindIndex(Ranks, r => r.Name == name);

    /// <summary>The cruise time over a distance at the type's speed (420 kt for a type the airline doesn't hold), in minutes.</summary>
    private static int CruiseMinutes(int nm, string type) => nm * 60 / (Types.TryGetValue(type, out var t) ? t.SpeedKt : 420);

    /// <summary>A leg's block time: taxi and climb on top of the cruise, as api/me's estimate.</summary>
    private static int BlockMinutes(int nm, string type) => 20 + CruiseMinutes(nm, type);

    /// <summary>The types the pilot's rank lets them fly: its own and those of the ranks below.</summary>
    private static IEnumerable<string> Unlocked(PilotInfo p) => Ranks.Take(RankIndex(p.Rank) + 1).SelectMany(r => r.Types);

    /// <summary>The great-circle distance between two held airports, in whole nautical miles.</summary>
    private int DistanceNm(string from, string to)
    {
        var (a, b) = (_airports[from].Info, _airports[to].Info);
        return (int)Math.Round(Geo.Distance(a.Latitude, a.Longitude, b.Latitude, b.Longitude));
    }
}
