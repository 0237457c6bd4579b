using System.Net;

namespace TorviRa.Core.Tests;

/// <summary>The site's client against the site's stand-in: sign-in, a tracked flight, and the error paths.</summary>
public sealed class TrackerTests : IDisposable
{
    /// <summary>
    /// A folder per test instance, deleted with its contents on Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("torvira-tracker-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task SignInWaitsForTheWebsiteThenGivesATokenTheSiteAccepts()
    {
        await using var site = await Site.StartAsync();
        var api = site.Client();

        var start = await api.StartSignInAsync("Test PC");
        // Before the pilot answers, polling returns null rather than throwing, so a caller keeps
        // polling.
        Assert.Null(await api.PollSignInAsync(start.DeviceCode));
        await site.AnswerAsync(start, approve: true);
        // Only after approval does the poll carry a token, which must be set on the client before
        // MeAsync.
        api.Token = (await api.PollSignInAsync(start.DeviceCode))!.Token;

        Assert.Equal("TVR001", (await api.MeAsync()).Pilot.Callsign);
    }

    [Fact]
    public async Task FlightIsStartedRecordedInBatchesAndFinishedOnTheSite()
    {
        await using var site = await Site.StartAsync();
        var api = await site.SignedInAsync();
        var booking = (await api.MeAsync()).Booking!;
        var (from, to) = (await api.AirportAsync(booking.From), await api.AirportAsync(booking.To));
        var batches = new Batches(api);
        var file = Path.Combine(_folder, "flight.json");

        // Started through Batches, so every batch sent lands in Sizes.
        var session = await FlightSession.StartAsync(batches, booking.Id, booking.Flight, "MSFS 2024", "A320", "A320", file);
        // Two hours in the air make some 500 points, more than one batch.
        foreach (var sample in FakeFlight.Between(from.Latitude, from.Longitude, to.Latitude, to.Longitude,
            TimeSpan.FromHours(2), DateTimeOffset.UtcNow.AddHours(-3)))
            session.Feed(sample);

        // SendAsync sends all queued points and finishes the flight on the site.
        Assert.Equal(SendOutcome.Finished, await session.SendAsync());
        Assert.True(batches.Sizes.Count > 1);
        // More than one batch, none empty and none above FlightSession.MaxBatch.
        Assert.All(batches.Sizes, size => Assert.InRange(size, 1, FlightSession.MaxBatch));
        Assert.Equal("accepted", session.Result!.Status);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task RefusedSignInThrowsAccessDenied()
    {
        await using var site = await Site.StartAsync();
        var api = site.Client();

        var start = await api.StartSignInAsync("Test PC");
        await site.AnswerAsync(start, approve: false);

        // A refusal surfaces on the next poll as an ApiException whose Error is "access_denied".
        Assert.Equal("access_denied", (await Assert.ThrowsAsync<ApiException>(() => api.PollSignInAsync(start.DeviceCode))).Error);
    }

    [Fact]
    public async Task SignedOutTokenThrowsSignedOutAndOtherFailuresReadably()
    {
        await using var site = await Site.StartAsync();
        var api = await site.SignedInAsync();

        // An unknown airport gives a 404 with a readable message and a non-null Errors.
        var missing = await Assert.ThrowsAsync<ApiException>(() => api.AirportAsync("ZZZZ"));
        Assert.Equal(HttpStatusCode.NotFound, missing.Status);
        Assert.Equal("The website doesn't know the airport ZZZZ.", missing.Message);
        Assert.NotNull(missing.Errors);

        // Once signed out, the same client's calls throw SignedOutException instead of
        // ApiException.
        await api.SignOutAsync();
        await Assert.ThrowsAsync<SignedOutException>(() => api.MeAsync());
    }

    [Fact]
    public async Task FlightEndedOnTheSiteIsDroppedRatherThanRetried()
    {
        await using var site = await Site.StartAsync();
        var api = await site.SignedInAsync();
        var booking = (await api.MeAsync()).Booking!;
        var file = Path.Combine(_folder, "flight.json");
        var session = await FlightSession.StartAsync(api, booking.Id, booking.Flight, "MSFS 2024", "A320", "A320", file);

        // The flight is abandoned on the site before anything is sent; SendAsync then reports
        // EndedOnSite and deletes the saved file instead of keeping it for a retry.
        await api.AbandonAsync(session.State.FlightId);
        session.Feed(FakeFlight.Between(51.47, -0.46, 55.95, -3.37, TimeSpan.FromMinutes(1), DateTimeOffset.UtcNow).First());

        Assert.Equal(SendOutcome.EndedOnSite, await session.SendAsync());
        Assert.False(File.Exists(file));
    }

    // Passes the calls on to the site, noting the size of each batch sent.
    private sealed class Batches(IFlightApi site) : IFlightApi
    {
        public List<int> Sizes { get; } = [];

        public Task<FlightStart?> StartFlightAsync(int bookingId, string? sim, string? title, CancellationToken ct = default)
            => site.StartFlightAsync(bookingId, sim, title, ct);

        public Task RecordAsync(int flightId, IReadOnlyList<PointRecord> points, IReadOnlyList<EventRecord> events, CancellationToken ct = default)
        {
            // One call can carry points and events; the larger count is taken, so the MaxBatch
            // check covers whichever list is longer, e.g. 300 points and 2 events count as 300.
            Sizes.Add(Math.Max(points.Count, events.Count));
            return site.RecordAsync(flightId, points, events, ct);
        }

        public Task<FinishResult?> FinishAsync(int flightId, int activeSeconds, int? fuelUsedLb, string? atcModel, CancellationToken ct = default)
            => site.FinishAsync(flightId, activeSeconds, fuelUsedLb, atcModel, ct);
    }
}
