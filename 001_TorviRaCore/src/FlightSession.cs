using System.Net;
using System.Text.Json;

namespace TorviRa.Core;

// One flight: its recorder, the remote flightId, and the pending
// backlog persisted across launches.
public sealed class FlightSession
{
    // Largest number of points or events sent per request.
    public const int MaxBatch = 200;

    private readonly IFlightApi _api;
    private readonly string? _file;
    private readonly FlightRecorder _recorder;

    public SessionState State { get; }
    public FinishResult? Result { get; private set; }

    private FlightSession(IFlightApi api, SessionState state, string? file)
    {
        _api = api;
        State = state;
        _file = file;
        _recorder = new FlightRecorder(state.Recorder);
    }

    public FlightPhase Phase => _recorder.Phase;
    public void SetDestination(double lat, double lon, int elevationFt)
    {
        State.Recorder.DestLat = lat;
        State.Recorder.DestLon = lon;
        State.Recorder.DestElevationFt = elevationFt;
    }
    public int? LandingFpm => _recorder.State.LandingFpm;
    public bool Complete => _recorder.Complete;
    public int ActiveSeconds => _recorder.ActiveSeconds;
    public int? FuelUsedLb => _recorder.FuelUsedLb;
    /// <summary>
    /// Total queued items across both lists; zero means nothing is left to send.
    /// </summary>
    public int Waiting => State.PendingPoints.Count + State.PendingEvents.Count;

    public static async Task<FlightSession> StartAsync(IFlightApi api, int bookingId,
        string flight, string sim, string title, string atcModel, string? file,
        CancellationToken ct = default)
    {
        var start = await api.StartFlightAsync(bookingId, sim, title, ct);
        var state = new SessionState
        {
            BookingId = bookingId, FlightId = start.FlightId,
            Flight = flight, Sim = sim, Title = title, AtcModel = atcModel
        };
        // The site's next sequence number seeds the recorder, so points numbered here continue
        // after any the site already holds.
        state.Recorder.NextPointSeq = start.NextSeq;
        var session = new FlightSession(api, state, file);
        // Saved before any sample arrives, so a restart straight after starting can still resume
        // this flight.
        session.Save();
        return session;
    }

    // The resumable state of an earlier launch, if the file is usable.
    public static FlightSession? Resume(IFlightApi api, string? file)
    {
        try
        {
            if (file == null || !System.IO.File.Exists(file)) return null;
            var state = JsonSerializer.Deserialize<SessionState>(
                System.IO.File.ReadAllText(file), TrackerApi.Json);
            // A FlightId of zero marks state that never got a remote flight, so it is treated as
            // absent.
            return state == null || state.FlightId == 0 ? null : new FlightSession(api, state, file);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null; // damaged file: start over rather than refuse to run
        }
    }

    public event Action<EventRecord>? Noted
    {
        add => _recorder.Noted += value;
        remove => _recorder.Noted -= value;
    }

    // A timestamped note; it joins the backlog at once, like any other event.
    public void Note(DateTimeOffset at, string kind, string value)
    {
        _recorder.Note(at.ToUnixTimeSeconds(), kind, value);
        // Moves everything the recorder has queued, not only this note, then clears it so nothing
        // is sent twice.
        State.PendingEvents.AddRange(_recorder.Events);
        _recorder.Events.Clear();
    }

    public bool Rough => _recorder.Rough;

    public bool Unattended
    {
        get => _recorder.State.Unattended;
        set => _recorder.State.Unattended = value;
    }

    public void Feed(SimSample sample)
    {
        _recorder.Feed(sample);
        if (_recorder.Points.Count > 0)
        {
            State.PendingPoints.AddRange(_recorder.Points);
            _recorder.Points.Clear();
        }
        if (_recorder.Events.Count > 0)
        {
            State.PendingEvents.AddRange(_recorder.Events);
            _recorder.Events.Clear();
        }
    }

    public void SetAtcModel(string atcModel) => State.AtcModel = atcModel;

    // Drains the backlog, then finishes once the flight is complete.
    public async Task<SendOutcome> SendAsync(CancellationToken ct = default)
    {
        try
        {
            // Each pass sends up to MaxBatch of each list, so 450 points and 10 events take three
            // requests: 200+10, 200+0, 50+0.
            while (State.PendingPoints.Count > 0 || State.PendingEvents.Count > 0)
            {
                // Take first and remove after, so an error leaves the
                // backlog intact for the next attempt.
                var points = State.PendingPoints.Take(MaxBatch).ToList();
                var events = State.PendingEvents.Take(MaxBatch).ToList();
                await _api.RecordAsync(State.FlightId, points, events, ct);
                // Removes exactly the counts that were sent; anything added during the await sits
                // after them and stays queued.
                State.PendingPoints.RemoveRange(0, points.Count);
                State.PendingEvents.RemoveRange(0, events.Count);
                State.LastSentAt = DateTimeOffset.UtcNow;
                Save();
            }

            // An incomplete flight stops here with its backlog empty; finishing waits for a later
            // call.
            if (!Complete) return SendOutcome.Sent;

            Result = await _api.FinishAsync(State.FlightId,
                _recorder.ActiveSeconds, _recorder.FuelUsedLb, State.AtcModel, ct);
            // Deleted only after the finish succeeds; if FinishAsync throws, the file stays for a
            // retry.
            Delete();
            return SendOutcome.Finished;
        }
        catch (ApiException ex) when (ex.Status is HttpStatusCode.Conflict or HttpStatusCode.NotFound)
        {
            Delete(); // the site already ended or forgot the flight
            return SendOutcome.EndedOnSite;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or System.Net.Sockets.SocketException or ApiException)
        {
            // The connection is gone: keep the state for next time.
            Save();
            return SendOutcome.WillRetry;
        }
    }

    private void Save()
    {
        if (_file == null) return;
        // GetDirectoryName can return null for a bare root path, which the null-forgiving operator
        // does not guard. The full path gives a bare file name its folder.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
        // Writing a temporary file and then moving it over the real one means a crash mid-write
        // leaves the previous copy intact.
        File.WriteAllText(_file + ".tmp", JsonSerializer.Serialize(State, TrackerApi.Json));
        File.Move(_file + ".tmp", _file, overwrite: true);
    }

    public void Delete()
    {
        if (_file != null && File.Exists(_file)) File.Delete(_file);
    }
}
