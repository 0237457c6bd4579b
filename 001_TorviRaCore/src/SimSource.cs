namespace TorviRa.Core;

/// <summary>
/// The live simulator feed: follows the readings file the sim add-on writes, in every folder
/// <see cref="SimModule.ReadingFiles"/> names, and raises each reading as a sample.
///
/// Polls on a background thread, so both events fire off the UI thread.
/// </summary>
public sealed class SimSource : IDisposable
{
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(1);
    // The add-on writes every tick while the sim runs, so this long without a line means it
    // stopped.
    private static readonly TimeSpan QuietFor = TimeSpan.FromSeconds(10);

    // Polling and Dispose share this lock, so no event fires once Dispose has returned.
    private readonly object _gate = new();
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;
    private bool _disposed;
    private string? _name;
    private DateTimeOffset _lastReadingAt;
    private volatile string _title = "";
    private volatile string _atcModel = "";
    private volatile bool _needsAddOn;

    /// <summary>One sample per reading, in the file's order.</summary>
    public event Action<SimSample>? Sample;

    /// <summary>The sim's display name when readings start or the name changes; null when they stop.</summary>
    public event Action<string?>? ConnectionChanged;

    /// <summary>The aircraft title of the latest reading, "" before any.</summary>
    public string Title => _title;

    /// <summary>The aircraft's ATC model from the latest reading, "" before any.</summary>
    public string AtcModel => _atcModel;

    /// <summary>A sim is running but nothing comes from the add-on: it is missing or not loaded yet.</summary>
    public bool NeedsAddOn => _needsAddOn;

    /// <summary>Starts following the readings files.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_loop != null || _disposed) return;
            var follower = new ModuleFollower(SimModule.ReadingFiles(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));
            _loop = Task.Run(() => RunAsync(follower, _stop.Token));
        }
    }

    private async Task RunAsync(ModuleFollower follower, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(PollEvery);
        try
        {
            do
            {
                lock (_gate)
                {
                    if (_disposed) return;
                    // One bad poll (a handler's fault, a line that throws while parsing) must not
                    // end the feed for the rest of the session.
                    try { Poll(follower, DateTimeOffset.UtcNow); }
                    catch (Exception ex) when (ex is not OutOfMemoryException) { }
                }
            } while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException) { }
    }

    private void Poll(ModuleFollower follower, DateTimeOffset now)
    {
        var readings = follower.Poll(now);
        if (readings.Count > 0)
        {
            var last = readings[^1];
            _title = last.Title;
            _atcModel = last.AtcModel;
            _lastReadingAt = now;
            // Named before the samples, so a listener sees the sim as connected on the first one.
            var name = SimNames.Display(last.SimName);
            if (name != _name)
            {
                _name = name;
                ConnectionChanged?.Invoke(name);
            }
            foreach (var reading in readings) Sample?.Invoke(reading.Sample);
        }
        else if (_name != null && now - _lastReadingAt >= QuietFor)
        {
            _name = null;
            ConnectionChanged?.Invoke(null);
        }
        // Looked up here rather than when read: the UI reads it on every redraw.
        _needsAddOn = _name == null && Events.PmdgFmcReadout.SimRunning();
    }

    /// <summary>Stops following; no event fires after this returns.</summary>
    public void Dispose()
    {
        lock (_gate) _disposed = true;
        _stop.Cancel();
    }
}
