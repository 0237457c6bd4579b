using System.Diagnostics.CodeAnalysis;

namespace TorviRa.Core.Atc;

/// <summary>Coordinates and shortest-path taxi routing over a simulator
/// airport's declared taxiway graph. Stand node ids start at 100000;
/// every other id indexes TaxiPoints.</summary>
public static class Taxi
{
    const int ParkingNode = 100_000;
    const int ParkPath = 3;

    /// <summary>Simulator east/north metres relative to the airport
    /// reference. Positions transfer across coordinate conventions only
    /// through this shared local plane.</summary>
    public static (double X, double Z) Local(SimAirport a, double lat, double lon) =>
        ((lon - a.Lon) * Math.Cos(a.Lat * Math.PI / 180) * 111_320, (lat - a.Lat) * 110_540);
    /// <summary>
    /// Ids from 100000 up address Parkings by offset, so stand 3 is node 100003; all other ids
    /// address TaxiPoints.
    /// </summary>
    static (double X, double Z) Position(SimAirport a, int node) => node < ParkingNode
        ? (a.TaxiPoints[node].X, a.TaxiPoints[node].Z) : (a.Parkings[node - ParkingNode].X, a.Parkings[node - ParkingNode].Z);
    static double Distance((double X, double Z) p, (double X, double Z) q) => Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Z - q.Z) * (p.Z - q.Z));
    static Dictionary<int, List<(int Node, double Length, string Name)>> Graph(SimAirport a)
    {
        var graph = new Dictionary<int, List<(int, double, string)>>();
        // Only path types 1 to 4 join the graph; type 3 ends at a stand, so its End is a parking
        // index.
        foreach (var p in a.TaxiPaths.Where(p => p.Type is >= 1 and <= 4))
        {
            var start = p.Start;
            var end = p.Type == ParkPath ? ParkingNode + p.End : p.End;
            // Paths whose ends fall outside the point or parking lists are dropped instead of
            // throwing.
            if (start < 0 || start >= a.TaxiPoints.Count || (p.Type == ParkPath ? p.End >= a.Parkings.Count : end >= a.TaxiPoints.Count) || end < 0) continue;
            // Runway edges cost six times their length, so routes cross a runway rather than taxi
            // along it unless nothing else connects.
            var length = Distance(Position(a, start), Position(a, end)) * (p.IsRunway ? 6 : 1);
            var name = p.IsRunway ? "runway " + p.Runway : p.Name;
            (graph.TryGetValue(start, out var edges) ? edges : graph[start] = []).Add((end, length, name));
            (graph.TryGetValue(end, out var reverse) ? reverse : graph[end] = []).Add((start, length, name));
        }
        return graph;
    }

    /// <summary>
    /// Rebuilds the graph on each call; only nodes with an edge are candidates, and null when none
    /// exist.
    /// </summary>
    public static int? Nearest(SimAirport a, double x, double z, bool includeParking = true) =>
        Graph(a).Keys.Where(n => includeParking || n < ParkingNode).OrderBy(n => Distance(Position(a, n), (x, z))).Cast<int?>().FirstOrDefault();

    /// <summary>The hold-short point within 300 m of the runway centreline
    /// that lies nearest the threshold of the given runway end.</summary>
    public static int? HoldingPoint(SimAirport a, string runway)
    {
        var rw = a.Runways.FirstOrDefault(r => r.Primary == runway || r.Secondary == runway);
        if (rw is null) return null;
        var heading = (rw.Primary == runway ? rw.Heading : rw.Heading + 180) * Math.PI / 180;
        var centre = Local(a, rw.Lat, rw.Lon);
        // Length is converted from feet to metres and halved to step from the centre back to the
        // threshold.
        var half = rw.LengthFt / 3.28084 / 2;
        (double X, double Z) threshold = (centre.X - Math.Sin(heading) * half, centre.Z - Math.Cos(heading) * half);
        double Offset((double X, double Z) p) =>
            Math.Abs((p.X - centre.X) * Math.Cos(heading) - (p.Z - centre.Z) * Math.Sin(heading));
        return a.TaxiPoints.Where(p => p.HoldShort && Offset((p.X, p.Z)) <= 300)
            .OrderBy(p => Distance((p.X, p.Z), threshold)).Select(p => (int?)p.Index).FirstOrDefault();
    }

    public static double? MetresToHold(SimAirport a, double lat, double lon, string runway)
    {
        var local = Local(a, lat, lon);
        var hold = HoldingPoint(a, runway);
        return hold is { } h ? Distance(local, Position(a, h)) : null;
    }

    /// <summary>Cardinal nose heading for pushback: north, east, south or
    /// west. Null when the aircraft is off its stand or the holding point
    /// is unreachable.</summary>
    public static string? PushFacing(SimAirport a, double lat, double lon, string runway)
    {
        var (x, z) = Local(a, lat, lon);
        var (stand, standNode) = a.Parkings.Select((p, i) => (p, i))
            .OrderBy(t => Distance((t.p.X, t.p.Z), (x, z))).FirstOrDefault();
        // More than 80 m from the nearest stand counts as not on a stand.
        if (stand is null || Distance((stand.X, stand.Z), (x, z)) > 80)
            return null;
        if (HoldingPoint(a, runway) is not { } hold) return null;
        // The route starts at the taxi point the stand's parking path joins, not at the stand
        // itself.
        var parking = a.TaxiPaths.FirstOrDefault(p => p.Type == ParkPath && p.End == standNode);
        var route = parking is not null ? Route(a, parking.Start, hold) : null;
        if (route is null || route.Count < 2) return null;
        var from = Position(a, route[0]);
        // First node at least 40 m along: snaps to a cardinal heading.
        var to = route.Skip(1).Select(n => Position(a, n)).FirstOrDefault(p => Distance(p, from) >= 40, Position(a, route[1]));
        // Compass bearing with north as 0: east is 90, so a heading of 100 rounds to east.
        var heading = (Math.Atan2(to.X - from.X, to.Z - from.Z) * 180 / Math.PI + 360) % 360;
        return new[] { "north", "east", "south", "west" }[(int)Math.Round(heading / 90) % 4];
    }

    /// <summary>The taxi line as local coordinates, from the nearest graph
    /// node to the holding position of the chosen departure runway, or to
    /// the aircraft's own assigned stand (arrivals, stand transfers). Empty
    /// when unrouteable.</summary>
    public static List<(double Lat, double Lon)> RouteShape(
        SimAirport a, double lat, double lon, string? runway, int? stand = null)
    {
        var (x, z) = Local(a, lat, lon);
        // A runway takes priority over a stand; a stand index out of range gives no target.
        int? target = runway is not null ? HoldingPoint(a, runway) :
            stand is { } s && s >= 0 && s < a.Parkings.Count ? ParkingNode + s : null;
        if (target is not { } t || Nearest(a, x, z) is not { } start ||
            Route(a, start, t) is not { } route)
            return [];
        return route.Select(n => Position(a, n)).ToList();
    }

    public static List<int>? Route(SimAirport a, int from, int to)
    {
        var graph = Graph(a);
        if (!graph.ContainsKey(from) || !graph.ContainsKey(to)) return null;
        var dist = new Dictionary<int, double> { [from] = 0 };
        var came = new Dictionary<int, int>();
        var queue = new PriorityQueue<int, double>();
        queue.Enqueue(from, 0);
        // Stops once the target is dequeued, as its distance is then final.
        while (queue.TryDequeue(out var at, out var d) && at != to)
        {
            // Skips stale queue entries superseded by a shorter distance found later.
            if (d > dist[at]) continue;
            foreach (var (next, length, _) in graph[at])
                if (d + length < dist.GetValueOrDefault(next, double.MaxValue))
                {
                    dist[next] = d + length;
                    came[next] = at;
                    queue.Enqueue(next, d + length);
                }
        }
        if (!dist.ContainsKey(to)) return null;
        var result = new List<int> { to };
        while (result[^1] != from) result.Add(came[result[^1]]);
        result.Reverse();
        return result;
    }

    /// <summary>Consecutive named sections along the route, "runway 17L"
    /// for runways, merged when the same section continues.</summary>
    public static List<string> Names(SimAirport a, List<int> route)
    {
        var graph = Graph(a);
        var names = new List<string>();
        for (var i = 0; i + 1 < route.Count; i++)
        {
            // With parallel edges between two nodes, the first added names the section.
            var name = graph[route[i]].FirstOrDefault(e => e.Node == route[i + 1]).Name?.Trim() ?? "";
            // Unnamed sections are dropped and a repeat of the previous name is merged.
            if (name.Length > 0 && (names.Count == 0 || names[^1] != name)) names.Add(name);
        }
        return names;
    }

    /// <summary>Words for a taxiway name, individually spelt letters and groups.</summary>
    public static string Spoken(string name)
    {
        // Names built by the graph as "runway " plus the designator are spoken as a runway.
        if (name.StartsWith("runway ", StringComparison.Ordinal))
            return AtcWords.Runway(name[7..]);
        var parts = new List<string>();
        foreach (var c in name)
            if (char.IsAsciiLetter(c))
            {
                var w = Understand.Alphabet[char.ToUpperInvariant(c) - 'A'];
                parts.Add(char.ToUpperInvariant(w[0]) + w[1..]);
            }
            else if (char.IsDigit(c))
                parts.Add(AtcWords.Digits(c.ToString()));
        return string.Join(" ", parts);
    }

    /// <summary>The least-cost taxi route from the aircraft's position to
    /// the holding point of a runway. Null when the graph has no route
    /// (hand-made airport without taxiways).</summary>
    public static List<string>? ToRunway(SimAirport a, double lat, double lon, string runway)
    {
        var (x, z) = Local(a, lat, lon);
        if (Nearest(a, x, z) is not { } from) return null;
        if (HoldingPoint(a, runway) is not { } hold) return null;
        return Route(a, from, hold) is { } route ? Names(a, route) : null;
    }

    /// <summary>The parking stand to taxi to: among the 15 nearest stands
    /// suitable for the aircraft's size, the first the taxi graph reaches.
    /// Returns the spoken stand name, the named sections to the stand, and
    /// its index.</summary>
    public static (string Stand, List<string> Route, int Index)? ToStand(
        SimAirport a, double lat, double lon, bool heavy)
    {
        var (x, z) = Local(a, lat, lon);
        // Stand nodes are excluded as the start so a route never begins inside another stand.
        if (Nearest(a, x, z, includeParking: false) is not { } from) return null;
        foreach (var cand in a.Parkings.Select((p, i) => (p, i)).OrderBy(t => Distance((t.p.X, t.p.Z), (x, z)))
            .Where(t => heavy ? t.p.Type is 9 or 10 or 15 : t.p.Type is >= 8 and <= 10 or 15)
            .Take(15))
            if (Route(a, from, ParkingNode + cand.i) is { } route)
                return ($"stand {(cand.p.Name is >= 12 and <= 37 ? ((char)('A' + cand.p.Name - 12)).ToString() : "")}{cand.p.Number}", Names(a, route), cand.i);
        return null;
    }
}
