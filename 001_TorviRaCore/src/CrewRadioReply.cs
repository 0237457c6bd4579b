namespace TorviRa.Core;

/// <summary>A phone's <c>/api/crew/{sid}/radio</c> reply — the envelope
/// split out of <see cref="RadioReply"/>. <c>Last</c>
/// defaults to -1 and is explicit on the wire (the phone's <c>?? -1</c> reads it
/// as present — server.js:2567 sends -1 for a station not assigned, so the
/// unassigned state is distinct from 0). <c>State</c> lacks the serverless
/// <c>m</c>/<c>k</c> fields and carries the cross-station <c>faa</c> field.</summary>
public sealed record CrewRadioReply(
    bool Live,
    int FlightId = 0,
    string? Flight = null,
    CrewState? State = null,
    long Last = -1,
    int Interval = 3,
    List<RadioIn>? Heard = null);
