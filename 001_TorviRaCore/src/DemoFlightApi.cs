namespace TorviRa.Core;

/// <summary>
/// The flight endpoints of the demo flight: it is recorded like any other, but nothing goes to
/// the website.
/// </summary>
public sealed class DemoFlightApi : IFlightApi
{
    /// <summary>
    /// Below zero, so the demo never shares the radio board or resumes a real flight's saved
    /// cabin and ATC state.
    /// </summary>
    private const int FlightId = -1;

    /// <summary>Always starts, numbering points from zero.</summary>
    public Task<FlightStart?> StartFlightAsync(int bookingId, string? sim, string? title, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult<FlightStart?>(new FlightStart(FlightId, 0));
    }

    /// <summary>Drops what would have been sent.</summary>
    public Task RecordAsync(int flightId, IReadOnlyList<PointRecord> points, IReadOnlyList<EventRecord> events, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    /// <summary>Accepts the flight, with no problems and no rank change.</summary>
    public Task<FinishResult?> FinishAsync(int flightId, int activeSeconds, int? fuelUsedLb, string? atcModel, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult<FinishResult?>(new FinishResult("accepted", [], ""));
    }
}
