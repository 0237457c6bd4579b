namespace TorviRa.Core;

// The seam the tracker app's own flight-endpoint round trips go through.
public interface IFlightApi
{
    /// <summary>
    /// A null result means no flight was started for the booking.
    /// </summary>
    Task<FlightStart?> StartFlightAsync(int bookingId, string? sim, string? title, CancellationToken ct = default);

    /// <summary>
    /// Points and events for a flight go up together in one call.
    /// </summary>
    Task RecordAsync(int flightId, IReadOnlyList<PointRecord> points, IReadOnlyList<EventRecord> events, CancellationToken ct = default);

    Task<FinishResult?> FinishAsync(int flightId, int activeSeconds, int? fuelUsedLb, string? atcModel, CancellationToken ct = default);
}
