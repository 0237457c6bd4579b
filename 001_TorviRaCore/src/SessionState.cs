namespace TorviRa.Core;

// The persisted state of one flight, including the unsent backlog,
// which is drained over as many sends as it needs.
public sealed class SessionState
{
    public int BookingId { get; set; }
    public int FlightId { get; set; }
    public string Flight { get; set; } = "";
    public string Sim { get; set; } = "";
    public string Title { get; set; } = "";
    public string AtcModel { get; set; } = "";
    /// <summary>
    /// The recorder works on this same instance, so its progress is saved with the session.
    /// </summary>
    public RecorderState Recorder { get; set; } = new();
    public List<PointRecord> PendingPoints { get; set; } = [];
    public List<EventRecord> PendingEvents { get; set; } = [];
    /// <summary>
    /// Stays at its default until the first batch succeeds.
    /// </summary>
    public DateTimeOffset LastSentAt { get; set; }
}
