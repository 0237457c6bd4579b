// The tracker site's stand-in: the two map pages the app shows in its own window, the live flights
// (/airline/map/app) and the pilot's flown flights (/airline/map/flown/app, read from
// /api/airline/flown). Each is a plain list its script fills, with no outside scripts or tiles.
using System.Net;
using TorviRa.Core;

namespace TorviRa.Stubs;

internal sealed partial class Site
{
    /// <summary>One finished flight of the pilot's, from and to with the names of the airports the site knows.</summary>
    private sealed record FlownRow(string Date, string Flight, string From, string FromName, string To, string ToName,
        string Type, int Minutes, bool Free);

    public void MapMaps(WebApplication app, RouteGroupBuilder api)
    {
        app.MapGet("/airline/map/app", () => MapPage("Flights in the air", "/api/airline/live",
            "`${f.flight} ${f.from} to ${f.to}, ${f.name} in ${f.aircraft}${f.free ? ' (free flight)' : ''}: ${f.phase}, ${f.alt_ft} ft, ${f.speed_kt} kt`",
            "Nobody is flying right now."));
        app.MapGet("/airline/map/flown/app", () => MapPage("Where you've flown", "/api/airline/flown",
            "`${f.date} ${f.flight}: ${f.from} ${f.from_name} to ${f.to} ${f.to_name}, ${f.type}, ${f.minutes} min${f.free ? ' (free flight)' : ''}`",
            "You haven't finished a flight yet."));
        api.MapGet("/airline/flown", (HttpContext http) => FlownMap(Who(http)));
    }

    /// <summary>The account's finished airline and free flights, newest first, each to where it ended.</summary>
    public IResult FlownMap(Account a)
    {
        lock (_gate)
        {
            string Name(string ident) => _airports.TryGetValue(ident, out var known) ? known.Info.Name : "";
            FlownRow Row(string date, string flight, string from, string to, string type, int minutes, bool free)
                => new(date, flight, from, Name(from), to, Name(to), type, minutes, free);
            var flights = Logged(a).Select(f => Row(f.Log!.FlownOn, f.Log.Flight, f.Log.From,
                    f.Result!.Arrived is { Length: > 0 } arrived ? arrived : f.Log.To, f.Log.Type, f.Log.Minutes, false))
                .Concat(Enumerable.Reverse(a.FreeLog).Select(l => Row(l.Date, l.Flight, l.From, l.Arrived == "" ? l.To : l.Arrived,
                    l.Type, l.Minutes, true)))
                .OrderByDescending(r => r.Date, StringComparer.Ordinal);
            return Results.Json(new { flights });
        }
    }

    // A map page: a list its script fills from the api route given and reads again every few
    // seconds; the app's map view adds the pilot's token to those requests.
    private static IResult MapPage(string title, string api, string line, string none) => Page(title, $$"""
        <h1>{{WebUtility.HtmlEncode(title)}}</h1><ul id="rows"></ul>
        <script>
        const rows = document.getElementById('rows');
        async function load() {
          const answer = await fetch('{{api}}');
          if (!answer.ok) { rows.textContent = 'Sign in to the tracker to see this map.'; return; }
          const flights = (await answer.json()).flights;
          rows.replaceChildren(...flights.map(f => { const row = document.createElement('li'); row.textContent = {{line}}; return row; }));
          if (flights.length === 0) rows.textContent = "{{none}}";
        }
        function show() { load().catch(() => rows.textContent = "The site can't be reached."); }
        show();
        setInterval(show, 5000);
        </script>
        """);
}
