namespace TorviRa.Core.Atc;

public sealed record SimRunway(string Primary, string Secondary, double Heading, double LengthFt,
    double Lat, double Lon);

public sealed record SimFrequency(int Type, string Mhz, string Name)
{
    /// <summary>
    /// Type values compared against these constants.
    /// </summary>
    public const int Atis = 1, Ground = 5, Tower = 6, Clearance = 7, Approach = 8, Departure = 9, Centre = 10;
}

/// <summary>One SID/STAR/approach leg. AltDesc carries the altitude restriction
/// type; codes 1 to 4 with a positive Alt1Ft count as an altitude.</summary>
public sealed record SimLeg(string Fix, double Lat, double Lon, int AltDesc,
                            int Alt1Ft, int Alt2Ft, int SpeedKt)
{
    /// <summary>
    /// A restriction code of 1 to 4 with Alt1Ft of zero or less does not count as an altitude.
    /// </summary>
    public bool HasAltitude => AltDesc is >= 1 and <= 4 && Alt1Ft > 0;
}

public sealed record SimTransition(string Name, List<SimLeg> Legs);

/// <summary>A procedure: a common spine assembled with the
/// runway-specific and enroute transitions.</summary>
public sealed record SimProcedure(string Name, List<SimLeg> Common,
    List<SimTransition> Runways, List<SimTransition> Enroute)
{
    /// <summary>
    /// Departure order is runway transition, then common legs, then the enroute transition. An
    /// unknown runway falls back to the first runway transition, while an unknown enroute
    /// transition adds no legs.
    /// </summary>
    public IEnumerable<SimLeg> LegsFor(string runway, string transition) =>
        (Runways.FirstOrDefault(r => r.Name == runway)?.Legs ?? Runways.FirstOrDefault()?.Legs ??
            new List<SimLeg>())
        .Concat(Common)
        .Concat(Enroute.FirstOrDefault(e => e.Name == transition)?.Legs ?? new List<SimLeg>());

    /// <summary>
    /// Arrival order reverses the departure order: enroute transition, common legs, then runway
    /// transition, with the same first-runway fallback.
    /// </summary>
    public IEnumerable<SimLeg> ArrivalLegsFor(string transition, string runway) =>
        (Enroute.FirstOrDefault(e => e.Name == transition)?.Legs ?? new List<SimLeg>())
        .Concat(Common)
        .Concat(Runways.FirstOrDefault(r => r.Name == runway)?.Legs ?? Runways.FirstOrDefault()?.Legs ??
            new List<SimLeg>());
}

/// <summary>An instrument approach: Type is the navdata kind code — 3 NDB,
/// 4 ILS, 5 localiser.</summary>
public sealed record SimApproach(int Type, string Runway, char Suffix, List<SimLeg> Legs)
{
    /// <summary>
    /// Codes outside the listed kinds, including 0 and 6, are named visual.
    /// </summary>
    public string Kind => Type switch { 4 => "ILS", 5 => "localiser", 3 or 9 => "NDB", 2 or 8 => "VOR",
                                        1 or 10 => "RNAV", _ => "visual" };
}
