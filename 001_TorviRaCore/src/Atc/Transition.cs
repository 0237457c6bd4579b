/*
 * Returns the transition altitude in feet for an airport. A code in the airport table wins first,
 * then the country table is checked, and 6000 is used when neither matches. Both lookups ignore
 * case.
 */
using System.Diagnostics.CodeAnalysis;

namespace TorviRa.Core.Atc;

/// <summary>Transition altitude in feet for clearances: the airport's own
/// value where listed, otherwise its country's, otherwise 6000.</summary>
public static class Transition
{
    static readonly Dictionary<string, int> Countries = new(StringComparer.OrdinalIgnoreCase)
    {
        ["US"] = 18000, ["CA"] = 18000, ["MX"] = 18500,
        ["GB"] = 6000, ["IE"] = 5000, ["FR"] = 5000, ["DE"] = 5000, ["NL"] = 3000,
        ["BE"] = 4500, ["LU"] = 5000, ["CH"] = 7000, ["AT"] = 10000, ["IT"] = 7000,
        ["ES"] = 6000, ["PT"] = 4000, ["DK"] = 5000, ["NO"] = 7000, ["SE"] = 5000,
        ["FI"] = 5000, ["IS"] = 7000, ["PL"] = 6500, ["CZ"] = 5000, ["GR"] = 9000,
        ["TR"] = 10000, ["AE"] = 13000, ["QA"] = 13000, ["SA"] = 13000, ["IN"] = 4000,
        ["CN"] = 9800, ["JP"] = 14000, ["KR"] = 14000, ["SG"] = 11000, ["HK"] = 9000,
        ["AU"] = 10000, ["NZ"] = 13000, ["ZA"] = 18000, ["BR"] = 7000, ["AR"] = 3000,
    };
    /// <summary>
    /// Airport entries override their country, so LEMD gives 13000 even though ES gives 6000.
    /// </summary>
    static readonly Dictionary<string, int> Airports = new(StringComparer.OrdinalIgnoreCase)
    {
        ["EGLL"] = 6000, ["EGKK"] = 6000, ["EGSS"] = 6000, ["EGCC"] = 5000,
        ["EGNX"] = 6000, ["EGPH"] = 6000, ["LEMD"] = 13000, ["LEBL"] = 6000,
        ["LIRF"] = 7000, ["LTFM"] = 10000, ["LTFO"] = 10000, ["EFHK"] = 5000,
        ["EHAM"] = 3000, ["EDDF"] = 5000, ["LFPG"] = 5000, ["LSZH"] = 7000,
        ["RJFF"] = 14000, ["RJTT"] = 14000,
    };

    /// <summary>
    /// For example, ("eham", "NL") gives 3000 from the airport table, ("KJFK", "US") gives 18000
    /// from the country table, and two unknown codes give 6000.
    /// </summary>
    public static int For(string icao, string country) =>
        Airports.TryGetValue(icao, out var level) ? level
        : Countries.TryGetValue(country, out var byCountry) ? byCountry : 6000;
}
