// Stand-in for the tracker website, which cannot be reached from here: an in-memory ASP.NET
// minimal API holding the airline's pilots and accounts, its fleet, routes and airports. It answers
// what the app's TrackerApi asks, working its answers out from what it holds and is sent; the
// Site class holds it, in parts by area as the app's Pages is. It listens on 127.0.0.1 only:
// `dotnet run --project stubs/TrackerSite [port] [--no-overlay] [--liveries DIR] [--voices DIR]
// [--speech DIR]` (5080 by default; --no-overlay bars TVR001 from the stream overlay; the folders
// hold the files it offers for download).
using System.Globalization;
using System.Net;
using TorviRa.Core;

namespace TorviRa.Stubs;

/// <summary>The tracker site's stand-in.</summary>
public static class TrackerSite
{
    /// <summary>
    /// Serves on 127.0.0.1 at the port given, else at 5080, the app's default site; "--no-overlay"
    /// has TVR001 barred from the stream overlay; "--liveries DIR", "--voices DIR" and "--speech DIR"
    /// name the folders of the files it offers for download.
    /// </summary>
    public static void Main(string[] args)
    {
        string? Folder(string option) => args.SkipWhile(a => a != option).Skip(1).FirstOrDefault();
        var port = args.FirstOrDefault(a => a.All(char.IsAsciiDigit)) is { } given ? int.Parse(given, CultureInfo.InvariantCulture) : 5080;
        Build(port, args.Contains("--no-overlay"), Folder("--liveries"), Folder("--voices"), Folder("--speech")).Run();
    }

    /// <summary>The site on 127.0.0.1 at the port (0 for any free one), ready to start.</summary>
    public static WebApplication Build(int port, bool overlayBarred = false, string? liveries = null, string? voices = null,
        string? speech = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port.ToString(CultureInfo.InvariantCulture)}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = TrackerApi.Json.PropertyNamingPolicy);
        var app = builder.Build();
        var site = new Site(overlayBarred);

        // Sign-in, before any token exists.
        app.MapPost("/api/auth/device", (DeviceBody body, HttpContext http) => site.StartSignIn(body.DeviceName, Base(http)));
        app.MapPost("/api/auth/token", (TokenBody body) => site.Poll(body.DeviceCode));
        app.MapGet("/device", (string code) => Results.Content(ApprovePage(code, site.Accounts()), "text/html"));
        app.MapPost("/device", async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            // A form that names no account signs in as the first, TVR001.
            var account = int.TryParse(form["account"], CultureInfo.InvariantCulture, out var id) ? id : 1;
            return site.Answer(form["code"].ToString(), form["answer"] == "approve", account);
        });

        // Everything else needs a token the site gave.
        var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.Ordinal) && site.SignedIn(header[7..])
                ? await next(context)
                : Fail(HttpStatusCode.Unauthorized, "unauthorized", "Sign in again.");
        });
        api.MapPost("/auth/sign-out", (HttpContext http) => site.SignOut(http.Request.Headers.Authorization.ToString()[7..]));
        api.MapGet("/me", (HttpContext http) => site.Me(site.Who(http), Base(http)));
        // An airline flight's routes, and a free flight's under api/free/flights with its own ids.
        foreach (var (flights, free) in new[] { ("/flights", false), ("/free/flights", true) })
        {
            api.MapPost(flights, (StartBody body, HttpContext http) => site.Start(site.Who(http), free, body.BookingId));
            api.MapPost(flights + "/{id:int}/record", (int id, RecordBody body, HttpContext http) =>
                site.Record(site.Who(http), free, id, body.Points, body.Events));
            api.MapPost(flights + "/{id:int}/finish", (int id, FinishBody body, HttpContext http) =>
                site.Finish(site.Who(http), free, id, body.ActiveSeconds));
            api.MapPost(flights + "/{id:int}/abandon", (int id, HttpContext http) => site.Abandon(site.Who(http), free, id));
            api.MapPost(flights + "/{id:int}/happening", (int id, MomentBody body, HttpContext http) =>
                site.Happen(site.Who(http), free, id, body.Moment));
        }
        api.MapPost("/flights/{id:int}/alternate", (int id, IdentBody body, HttpContext http) => site.Alternate(site.Who(http), id, body.Ident));
        api.MapPost("/flights/{id:int}/divert", (int id, DivertBody body, HttpContext http) =>
            site.Divert(site.Who(http), id, body.Ident, body.Reason));
        api.MapDelete("/flights/{id:int}/divert", (int id, HttpContext http) => site.CancelDiversion(site.Who(http), id));
        api.MapGet("/airline/live", () => site.Live());
        api.MapGet("/notifications", (HttpContext http) => site.Notifications(site.Who(http)));
        api.MapPost("/notifications/read", (HttpContext http) => site.ReadNotifications(site.Who(http)));
        api.MapGet("/airports/near", (double lat, double lon, int? min_runway_ft, string? name) =>
            site.Near(lat, lon, min_runway_ft ?? 0, name));
        api.MapGet("/airports/{ident}", (string ident) => site.Airport(ident));
        api.MapGet("/weather/{ident}", (string ident) => site.Weather(ident, DateTimeOffset.UtcNow));
        api.MapGet("/overlay", (HttpContext http) => site.Overlay(site.Who(http)));
        // The other areas, each in its part of Site.
        site.MapAirline(api);
        site.MapDispatch(api);
        site.MapSchedule(api);
        site.MapFree(api);
        site.MapDownloads(api, liveries, voices, speech);
        site.MapCrew(api);
        site.MapPlanner(app);
        site.MapMaps(app, api);
        return app;
    }

    private sealed record DeviceBody(string DeviceName);
    private sealed record TokenBody(string DeviceCode);
    private sealed record StartBody(int BookingId);
    private sealed record RecordBody(List<PointRecord> Points, List<EventRecord> Events);
    private sealed record FinishBody(int ActiveSeconds);
    private sealed record MomentBody(string Moment);
    private sealed record IdentBody(string Ident);
    private sealed record DivertBody(string Ident, string Reason);

    internal static string Base(HttpContext http) => $"{http.Request.Scheme}://{http.Request.Host}/";

    /// <summary>The error body the app reads: a code, a sentence and the field errors, if any.</summary>
    internal static IResult Fail(HttpStatusCode status, string error, string message, Dictionary<string, string>? errors = null)
        => Results.Json(new { error, message, errors = errors ?? [] }, statusCode: (int)status);

    // The page the verify link opens, where the pilot picks the account and approves or refuses this device.
    private static string ApprovePage(string code, IEnumerable<(int Id, string Label)> accounts)
    {
        var safe = WebUtility.HtmlEncode(code);
        var options = string.Concat(accounts.Select(a =>
            $"<option value=\"{a.Id.ToString(CultureInfo.InvariantCulture)}\">{WebUtility.HtmlEncode(a.Label)}</option>"));
        return $"""
            <!doctype html><title>Sign in the tracker</title>
            <p>Sign in the tracker with the code {safe}?</p>
            <form method="post" action="/device"><input type="hidden" name="code" value="{safe}">
            <label>Account <select name="account">{options}</select></label>
            <button name="answer" value="approve">Approve</button> <button name="answer" value="refuse">Refuse</button></form>
            """;
    }
}
