using NAudio.Wave;
using TorviRa.Core.Speech;

namespace TorviRa;

/// <summary>
/// Push-to-talk recording from the microphone chosen in Settings, as the 16 kHz mono the
/// speech recognizer reads.
/// </summary>
public sealed class Microphone
{
    private readonly Speaker _speaker;
    private readonly List<float> _samples = [];
    private WaveIn? _input;
    private ManualResetEventSlim? _stopped;

    public Microphone(Speaker speaker) => _speaker = speaker;

    /// <summary>Between Start and Stop.</summary>
    public bool Recording => _input is not null;

    /// <summary>The microphones by name, without Windows' default, which the pages add first.</summary>
    public static IReadOnlyList<string> Names() =>
        Enumerable.Range(0, WaveIn.DeviceCount).Select(i => WaveIn.GetCapabilities(i).ProductName).ToList();

    /// <summary>
    /// Starts recording from the chosen microphone, read again at each start so a change in
    /// Settings applies at once. Throws when the microphone can't be opened.
    /// </summary>
    public void Start()
    {
        if (_input is not null) return;
        string wanted = _speaker.Settings.Microphone;
        int number = Names().ToList().IndexOf(wanted);
        lock (_samples) _samples.Clear();
        var stopped = new ManualResetEventSlim();
        // WaveIn raises RecordingStopped through the context it was made on; made without one,
        // it comes on the capture thread, so Stop can wait for it on the UI thread.
        SynchronizationContext? context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        WaveIn input;
        try
        {
            // Windows converts the device's own format to 16 kHz 16-bit mono; WAVE_MAPPER (-1) is
            // the default device, and stands in for one that has gone.
            input = new WaveIn
            {
                DeviceNumber = wanted.Length > 0 && number >= 0 ? number : -1,
                WaveFormat = new WaveFormat(Recognizer.SampleRate, 16, 1),
                BufferMilliseconds = 50,
            };
        }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
        input.DataAvailable += (_, e) =>
        {
            lock (_samples)
                for (int i = 0; i + 1 < e.BytesRecorded; i += 2)
                    _samples.Add(BitConverter.ToInt16(e.Buffer, i) / 32768f);
        };
        input.RecordingStopped += (_, _) => stopped.Set();
        try { input.StartRecording(); }
        catch
        {
            input.Dispose();
            throw;
        }
        _input = input;
        _stopped = stopped;
    }

    /// <summary>Stops and returns the recording, 16 kHz mono in [-1, 1]; empty when not recording.</summary>
    public float[] Stop()
    {
        if (_input is not { } input) return [];
        _input = null;
        input.StopRecording();
        // The last buffer arrives before RecordingStopped.
        _stopped!.Wait(TimeSpan.FromMilliseconds(500));
        input.Dispose();
        lock (_samples)
        {
            float[] recorded = [.. _samples];
            _samples.Clear();
            return recorded;
        }
    }
}
