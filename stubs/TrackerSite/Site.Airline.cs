// The tracker site's stand-in: the airline's pages, a pilot's record, join, rank, settings and
// devices, checklists and a flight's report.
using System.Net;
using TorviRa.Core;

namespace TorviRa.Stubs;

internal sealed partial class Site
{
    public void MapAirline(RouteGroupBuilder api)
    {
        api.MapGet("/airline/pilots/{id:int}", (int id, HttpContext http) => Pilot(Who(http), id));
    }

    /// <summary>A pilot's record: rank, hub, where they are, hours and a logbook row for each finished flight.</summary>
    public IResult Pilot(Account asker, int id)
    {
        lock (_gate)
        {
            if (AccountOf(id) is not { Pilot: { } pilot } account)
                return TrackerSite.Fail(HttpStatusCode.NotFound, "not_found", "The website doesn't know that pilot.");
            var rank = RankIndex(pilot.Rank);
            // No next rank at the top, which the app reads as a null.
            var next = rank + 1 < Ranks.Length ? new NextRank(Ranks[rank + 1].Name, Ranks[rank + 1].MinHours) : null;
            var unlocked = Ranks.Take(rank + 1).SelectMany(r => r.Types).Select(t => new TypeRow(t, Types[t].Name, Types[t].Group)).ToList();
            var logbook = _flights.Values.Where(f => f.Account == account && f.Log != null).OrderByDescending(f => f.Id)
                .Select(f => f.Log!).ToList();
            var (freeLogbook, freeHours) = FreeSharedOf(account);
            return Results.Json(new PilotRecord(pilot.Id, pilot.Callsign, pilot.Name, account == asker, pilot.Rank, account.Hub,
                pilot.At, pilot.Hours, next!, unlocked, logbook, FreeLogbook: freeLogbook, FreeHours: freeHours));
        }
    }

    /// <summary>The rank offer and senior goal api/me shows; null while there is none.</summary>
    private Progression? ProgressionOf(Account a) => null;

    /// <summary>Whether the pilot hides their flights from others (a setting).</summary>
    private bool FlightsHiddenOf(Account a) => false;

    /// <summary>Whether the pilot takes co-pilot requests (a setting).</summary>
    private bool TakesCopilotRequests(Account a) => true;

    /// <summary>What of the pilot's profile co-pilots are shown (a setting's keys).</summary>
    private List<string> CopilotShowsOf(Account a) => [];

    /// <summary>Whether the pilot's realism setting lets a happening of this area play.</summary>
    private bool HappeningsOn(Account a, string area) => true;
}
