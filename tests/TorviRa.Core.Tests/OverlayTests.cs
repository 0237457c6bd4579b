/*
 * Runs OverlayService's local web server with a stubbed permission check and a settings file in a
 * temporary folder, reading its answers through a real HttpClient. Each test turns the overlay on,
 * reports an OverlayData record and reads data.json back as JSON. The permission answer arrives in
 * the background, so reads that depend on it first wait with Until. The second test builds a new
 * service on the same settings file to check that the key and the on/off state persist there.
 */
using System.Net;
using System.Text.Json;
using TorviRa.Core;

namespace TorviRa.Core.Tests;

public sealed class OverlayTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("overlay").FullName;
    /// <summary>
    /// The timeout makes a server that never answers fail the test instead of hanging it.
    /// </summary>
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    string SettingsFile => Path.Combine(_folder, "overlay.json");

    /// <summary>
    /// The test maps these positions to altitude_ft 12000, speed_kt 420 and flight_minutes 135;
    /// landing is the landing rate in feet per minute, null until landed.
    /// </summary>
    static OverlayData Flying(int? landing) =>
        new("SKV123", "EGLL", "LFPG", "Airbus A320", 12000, 420, "cruise", landing, 280, 7, 1500, 135);

    /// <summary>
    /// Stands in for the site's permission call, giving the same fixed answer every time.
    /// </summary>
    static Func<CancellationToken, Task<OverlayPermission>> Site(bool allowed, string reason = "") =>
        _ => Task.FromResult(new OverlayPermission(allowed, reason));

    // The permission is asked in the background, so wait (bounded) until its answer shows.
    static async Task Until(Func<Task<bool>> done)
    {
        // At most 100 polls 50 ms apart, about five seconds; on timeout it returns quietly and the
        // asserts after it report the failure.
        for (var i = 0; i < 100 && !await done(); i++) await Task.Delay(50);
    }

    /// <summary>
    /// LocalAddress ends with a slash, since file names are appended to it directly.
    /// </summary>
    async Task<JsonElement> Data(OverlayService overlay) =>
        JsonDocument.Parse(await _http.GetStringAsync(overlay.LocalAddress + "data.json")).RootElement;

    [Fact]
    public async Task ServesThePageAndTheReportedFlightWithoutHiddenItems()
    {
        using var overlay = new OverlayService(Site(true), SettingsFile);
        overlay.TurnOn();
        overlay.SetShown("aircraft", false);
        overlay.Report(Flying(null));
        // The server listens on loopback only.
        Assert.StartsWith("http://127.0.0.1:", overlay.LocalAddress);

        var page = await _http.GetAsync(overlay.LocalAddress);
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        Assert.Equal(OverlayPage.Html, await page.Content.ReadAsStringAsync());
        Assert.Equal(OverlayPage.Js, await _http.GetStringAsync(overlay.LocalAddress + "overlay.js"));
        // Asking for settings.json gets 404, so the service's stored settings cannot be read
        // through its address.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync(overlay.LocalAddress + "settings.json")).StatusCode);

        // Until the background permission answer arrives, available is false.
        await Until(async () => (await Data(overlay)).GetProperty("available").GetBoolean());
        var data = await Data(overlay);
        Assert.True(data.GetProperty("flying").GetBoolean());
        Assert.Equal("EGLL", data.GetProperty("from").GetString());
        Assert.Equal(12000, data.GetProperty("altitude_ft").GetInt32());
        Assert.Equal(420, data.GetProperty("speed_kt").GetInt32());
        Assert.Equal(135, data.GetProperty("flight_minutes").GetInt32());
        // Hidden by the pilot, off by default, and not landed yet.
        Assert.False(data.TryGetProperty("aircraft", out _));
        Assert.False(data.TryGetProperty("flight", out _));
        Assert.False(data.TryGetProperty("landing_fpm", out _));

        // Showing the flight number is a separate switch; with it on and a landing rate reported,
        // both fields appear.
        overlay.SetShowFlightNumber(true);
        overlay.Report(Flying(-142));
        data = await Data(overlay);
        Assert.Equal("SKV123", data.GetProperty("flight").GetString());
        Assert.Equal(-142, data.GetProperty("landing_fpm").GetInt32());
    }

    [Fact]
    public async Task ANewKeyClosesTheOldAddressAndTheNewOneSurvivesARestart()
    {
        string address;
        using (var overlay = new OverlayService(Site(true), SettingsFile))
        {
            overlay.TurnOn();
            var old = overlay.LocalAddress;
            // NewKey changes LocalAddress, so the address carries the key; the old address must
            // then answer 404 while the new one serves.
            overlay.NewKey();
            address = overlay.LocalAddress;
            Assert.NotEqual(old, address);
            Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync(old + "data.json")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await _http.GetAsync(address + "data.json")).StatusCode);
        }

        // A new instance on the same settings file, after the first was disposed; Resume restarts
        // the server at the saved address.
        using var again = new OverlayService(Site(true), SettingsFile);
        again.Resume();
        Assert.True(again.Running);
        Assert.Equal(address, again.LocalAddress);
        Assert.Equal(HttpStatusCode.OK, (await _http.GetAsync(address)).StatusCode);

        // Off stays off across a restart: Resume then serves nothing.
        again.TurnOff();
        using var off = new OverlayService(Site(true), SettingsFile);
        off.Resume();
        Assert.False(off.Running);
    }

    [Fact]
    public async Task WhenTheSiteRefusesTheDataSaysNotAvailableAndCarriesNoFigures()
    {
        using var overlay = new OverlayService(Site(false, "Only Stream Team members can use the overlay."), SettingsFile);
        overlay.TurnOn();
        overlay.Report(Flying(null));
        // Problem is set only once the background check has returned its refusal.
        await Until(() => Task.FromResult(overlay.Problem != null));

        Assert.Equal("Only Stream Team members can use the overlay.", overlay.Problem);
        var data = await Data(overlay);
        Assert.False(data.GetProperty("available").GetBoolean());
        // With the overlay unavailable, figures such as altitude_ft are left out although a flight
        // was reported.
        Assert.False(data.TryGetProperty("altitude_ft", out _));
    }

    public void Dispose()
    {
        _http.Dispose();
        Directory.Delete(_folder, true);
    }
}
