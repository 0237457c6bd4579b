using System.Globalization;

namespace TorviRa.Core.Atc;

/// <summary>One taxi point from a TP record: index, type and position. Types 2 and 4 to 6 are hold-short points.</summary>
public sealed record SimTaxiPoint(int Index, int Type, double X, double Z)
{
    /// <summary>
    /// Hold-short types are 2, 4, 5 and 6; type 3 is not.
    /// </summary>
    public bool HoldShort => Type is 2 or (>= 4 and <= 6);
}

/// <summary>A surface path between two taxi points. PA|type|runway|A|B|name index.</summary>
public sealed record SimTaxiPath(int Type, string Runway, int Start, int End, string Name)
{
    public bool IsRunway => Type == 2;
}

/// <summary>A parking spot. PK|type|name|number|heading|x|z.</summary>
public sealed record SimParking(int Type, int Name, int Number, double Heading, double X, double Z);

/// <summary>
/// An airport as the simulator holds it: the report written on request. Runways with
/// their thresholds, radio frequencies, the departure/arrival procedures by name with every leg and
/// its fix, and the approaches — each as a flyable sequence of legs.
///
/// Altitudes are in feet, converted from the report's metres; coordinates are as in the report.
/// </summary>
public sealed class SimAirport
{
    /// <summary>Metres to feet.</summary>
    private const double FeetPerMetre = 3.28084;

    public string Icao { get; init; } = "";
    public string Name { get; init; } = "";
    public double Lat { get; init; }
    public double Lon { get; init; }

    /// <summary>Field elevation in feet.</summary>
    public int ElevationFt { get; init; }

    public double MagVar { get; init; }

    public List<SimRunway> Runways { get; } = new();
    public List<SimFrequency> Frequencies { get; } = new();
    public List<SimProcedure> Departures { get; } = new();
    public List<SimProcedure> Arrivals { get; } = new();
    public List<SimApproach> Approaches { get; } = new();
    public List<SimTaxiPoint> TaxiPoints { get; } = new();
    public List<SimTaxiPath> TaxiPaths { get; } = new();
    public List<SimParking> Parkings { get; } = new();

    /// <summary>The first frequency of any of these types, by the simulator's own type codes.</summary>
    public string? FrequencyOf(params int[] types) =>
        types.Select(t => Frequencies.FirstOrDefault(f => f.Type == t)?.Mhz).FirstOrDefault(f => f is not null);

    public SimProcedure? Departure(string? name) => name is null ? null
        : Departures.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public SimProcedure? Arrival(string? name) => name is null ? null
        : Arrivals.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The instrument approach for a runway.</summary>
    public SimApproach? ApproachFor(string runway) => Approaches.Where(a => a.Runway == runway)
        .OrderBy(a => a.Type switch { 4 => 0, 10 => 1, _ => 2 }).FirstOrDefault();

    // ---- Runway names ----------------------------------------------------------------

    /// <summary>"27L" from a runway number and a designator code: 1 L, 2 R, 3 C.</summary>
    public static string RunwayName(int number, int designator) => number is not (>= 1 and <= 36) ? ""
        : number.ToString("00", CultureInfo.InvariantCulture) + designator switch { 1 => "L", 2 => "R", 3 => "C", _ => "" };

    // ---- Parse -----------------------------------------------------------------------

    /// <summary>
    /// The report: AP, RW, FQ, DP, the RT/ET/LG transitions of a departure, AR/ET/LG of an
    /// arrival, AC/FL of an approach, and TP, PK, PA and TN off the runway.
    /// </summary>
    public static SimAirport? Parse(string[] lines)
    {
        // Any missing or unparsable number reads as 0 instead of failing the whole report.
        double D(string? s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        int I(string? s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

        // fields 5..11 are the leg — field codes, altitudes in metres
        SimLeg Leg(string[] p) => new(p.ElementAtOrDefault(5) ?? "", D(p.ElementAtOrDefault(6)), D(p.ElementAtOrDefault(7)),
            I(p.ElementAtOrDefault(8)), (int)Math.Round(D(p.ElementAtOrDefault(9)) * FeetPerMetre),
            (int)Math.Round(D(p.ElementAtOrDefault(10)) * FeetPerMetre), (int)D(p.ElementAtOrDefault(11)));

        // The last line must be END so a report still being written is rejected; Load then falls
        // back to an older file.
        if (lines.Length < 2 || lines[^1].Trim() != "END" || !lines[0].StartsWith("AP|", StringComparison.Ordinal))
            return null;

        var header = lines[0].Split('|');
        var apt = new SimAirport
        {
            Icao = header.ElementAtOrDefault(4) ?? "",
            Lat = D(header.ElementAtOrDefault(5)),
            Lon = D(header.ElementAtOrDefault(6)),
            ElevationFt = (int)Math.Round(D(header.ElementAtOrDefault(7)) * FeetPerMetre),
            MagVar = D(header.ElementAtOrDefault(8)),
            Name = (header.ElementAtOrDefault(9) ?? "").Replace('_', ' '),
        };

        // A record's name field uses '_' for a space. PA records refer to the TN names by index.
        var procByName = new Dictionary<string, (SimProcedure, bool Departure)>();
        var transByName = new Dictionary<string, SimTransition>();
        var apprByName = new Dictionary<string, SimApproach>();
        var names = new List<string>();
        var paths = new List<(int Type, string Runway, int A, int B, int NameIndex)>();

        foreach (var line in lines.Skip(1))
        {
            var f = line.Split('|');
            // Every record needs at least four fields because the first four are read before the
            // record kind is checked.
            if (f.Length < 4) continue;
            var kind = f[0];
            var id = f[1];      // procedure or transition name
            var owner = f[2];   // the procedure a transition or approach leg belongs to
            var index = I(f[3]);

            switch (kind)
            {
                case "RW":
                    if (f.Length < 12) continue;
                    var rw = RunwayName(I(f[8]), I(f[9]));
                    var opp = RunwayName(I(f[10]), I(f[11]));
                    // A runway number outside 1 to 36 gives an empty name and the record is
                    // skipped; the opposite end may still be empty.
                    if (rw.Length == 0) continue;
                    // Only the fourth value is converted from metres to feet here; the others are
                    // kept as in the report.
                    apt.Runways.Add(new SimRunway(rw, opp, D(f[6]), D(f[7]) * FeetPerMetre,
                        D(f[4]), D(f[5])));
                    break;

                case "FQ":
                    if (f.Length < 7) continue;
                    var khz = I(f[5]);
                    // The field is divided by 1,000,000 despite its name: 118300000 becomes
                    // "118.300".
                    apt.Frequencies.Add(new SimFrequency(I(f[4]), (khz / 1_000_000.0).ToString("0.000", CultureInfo.InvariantCulture),
                        f[6].Replace('_', ' ')));
                    break;

                case "DP":
                case "AR":
                    if (f.Length < 5) continue;
                    var proc = new SimProcedure(f[4], new(), new(), new());
                    // A repeated procedure name replaces the lookup entry, but both procedures
                    // stay in the list.
                    procByName[id] = (proc, f[0] == "DP");
                    (f[0] == "DP" ? apt.Departures : apt.Arrivals).Add(proc);
                    break;

                case "RT":
                    // A transition whose procedure has not appeared on an earlier line is dropped,
                    // so records must come in report order.
                    if (f.Length < 6 || !procByName.TryGetValue(owner, out var d)) continue;
                    var rtrans = new SimTransition(RunwayName(I(f[4]), I(f[5])), new());
                    transByName[id] = rtrans;
                    d.Item1.Runways.Add(rtrans);
                    break;

                case "ET":
                    if (f.Length < 5 || !procByName.TryGetValue(owner, out var e)) continue;
                    var etrans = new SimTransition(f[4], new());
                    transByName[id] = etrans;
                    e.Item1.Enroute.Add(etrans);
                    break;

                case "LG":
                    if (f.Length < 12) continue;
                    // A leg goes to the transition with that owner name first, and only otherwise
                    // to the procedure's common legs, so a transition sharing a procedure's name
                    // takes its legs.
                    if (transByName.TryGetValue(owner, out var t)) { t.Legs.Add(Leg(f)); continue; }
                    if (!procByName.TryGetValue(owner, out var c)) continue;
                    c.Item1.Common.Add(Leg(f));
                    break;

                case "AC":
                    if (f.Length < 8) continue;
                    // the suffix letter, a space unless printable
                    var flag = I(f[5]);
                    var ctl = RunwayName(I(f[6]), I(f[7]));
                    // Codes 32 and below or 127 and above become a space, so a suffix of 0 reads
                    // as no letter.
                    var ap = new SimApproach(I(f[4]), ctl, flag is <= 32 or >= 127 ? ' ' : (char)flag, new());
                    apprByName[id] = ap;
                    apt.Approaches.Add(ap);
                    break;

                case "FL":
                    // An approach leg is kept only if its AC record came earlier.
                    if (f.Length < 12 || !apprByName.TryGetValue(owner, out var apch)) continue;
                    apch.Legs.Add(Leg(f));
                    break;

                // ---- Off the runway --------------------------------------------------------
                case "TP":
                    if (f.Length < 7) continue;
                    apt.TaxiPoints.Add(new SimTaxiPoint(index, I(f[4]), D(f[5]), D(f[6])));
                    break;

                case "PK":
                    if (f.Length < 10) continue;
                    apt.Parkings.Add(new SimParking(I(f[4]), I(f[5]), I(f[6]), D(f[7]), D(f[8]), D(f[9])));
                    break;

                case "PA":
                    if (f.Length < 10) continue;
                    paths.Add((I(f[4]), RunwayName(I(f[5]), I(f[6])), I(f[7]), I(f[8]), I(f[9])));
                    break;

                case "TN":
                    if (f.Length >= 5) names.Add(f[4].Replace('_', ' ').Trim());
                    break;

                default:
                    continue;
            }
        }

        // Paths are resolved after the loop so TN names may come after the PA records that index
        // them; an out-of-range index gives an empty name.
        foreach (var (type, runway, a, b, nameIndex) in paths)
            apt.TaxiPaths.Add(new SimTaxiPath(type, runway, a, b,
                nameIndex >= 0 && nameIndex < names.Count ? names[nameIndex] : ""));
        return apt;
    }
}

/// <summary>
/// Finding a report among the add-on's working folders, and asking for one — the simulator
/// writes it when it has one.
/// </summary>
public static class SimAirportFiles
{
    /// <summary>The working folders, from the same places the readings themselves come from.</summary>
    public static IEnumerable<string> WorkFolders(string localAppData, string roamingAppData) =>
        SimModule.ReadingFiles(localAppData, roamingAppData).Select(f => Path.GetDirectoryName(f)!)
            .Where(Directory.Exists);

    /// <summary>Asks the simulator for these airports' reports.</summary>
    public static void Request(IEnumerable<string> workFolders, IEnumerable<string> icaos)
    {
        // Codes that are not 3 to 7 ASCII letters or digits are dropped; the file always ends with
        // a newline, even when empty.
        var body = string.Join("\n", icaos.Where(i => i.Length is >= 3 and <= 7 && i.All(char.IsAsciiLetterOrDigit))
            .Select(i => i.ToUpperInvariant())) + "\n";
        // The same request goes to every folder, and a folder that cannot be written is skipped so
        // the others still get it.
        foreach (var folder in workFolders)
            try { File.WriteAllText(Path.Combine(folder, "request.txt"), body); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {  }
    }

    /// <summary>The newest readable report among the working folders.</summary>
    public static SimAirport? Load(IEnumerable<string> workFolders, string icao)
    {
        // Newest first, so an unreadable or unfinished newer copy does not hide an older good one.
        foreach (var path in workFolders.Select(f => Path.Combine(f, "airport-" + icao.ToUpperInvariant() + ".txt"))
                     .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc))
            try
            {
                var apt = SimAirport.Parse(File.ReadAllLines(path));
                if (apt is not null) return apt;
            }
            catch (IOException) {  }
        return null;
    }
}
