using System.IO;
using TorviRa;
using TorviRa.Core;
using TorviRa.Core.Atc;
using TorviRa.Core.Events;

namespace TorviRa;

/// <summary>
/// Keeps failure.txt in each of the simulator's work folders in step with the failures armed for
/// the flight. The file is rewritten every few seconds while a flight is loaded, and emptied when
/// the call ends.
/// </summary>
public sealed class FailureService
{
    private Speaker _speaker;
    private readonly List<string> _wanted = new();
    /// <summary>
    /// -1 matches no real flight, so the first sample always starts a fresh list.
    /// </summary>
    private int _flightId = -1;
    /// <summary>
    /// Counts writes; it is passed into each file and, once above zero, keeps Write running after
    /// the feature is switched off.
    /// </summary>
    private int _alive;
    private DateTimeOffset _written;

    public FailureService(Speaker speaker) { _speaker = speaker; }

    public bool Enabled => _speaker.Settings.RealFailures;

    /// <summary>The plan name a call arms right now, only when switched on and airborne.</summary>
    public string? Start(Happening h, SimSample? last)
    {
        if (!Enabled || last is null || last.OnGround) return null;
        string? name = FailurePlan.For(h.Area, h.Stage, last.PmdgFmcModel);
        // Each plan name is armed only once per flight.
        if (name is null || _wanted.Contains(name)) return null;
        _wanted.Add(name);
        Write(last.At);
        return name;
    }

    /// <summary>With each sample while a flight is loaded; rewrites the file every five seconds in case it was wiped.</summary>
    public void Feed(int flightId, SimSample s)
    {
        // A different flight forgets the failures armed for the previous one.
        if (flightId != _flightId) { _flightId = flightId; _wanted.Clear(); }
        if (s.At - _written >= TimeSpan.FromSeconds(5)) Write(s.At);
    }

    public void Clear()
    {
        _wanted.Clear();
        Write(DateTimeOffset.UtcNow);
    }

    private void Write(DateTimeOffset now)
    {
        // Stamped even when nothing is written, so the five-second throttle in Feed still holds.
        _written = now;
        // Once something has been written, a disabled service keeps writing so that the file can
        // be emptied.
        if (!Enabled && _alive == 0) return;               // nothing has ever been written, so nothing to tidy
        string text = FailurePlan.File(++_alive, _wanted);
        foreach (string folder in SimAirportFiles.WorkFolders(
                     System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                     System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData)))
            try { File.WriteAllText(Path.Combine(folder, "failure.txt"), text); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
