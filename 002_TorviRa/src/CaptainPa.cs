using TorviRa.Core;
using TorviRa.Core.Cabin;
using TorviRa.Core.Speech;
using TorviRa.Core.Voice;

namespace TorviRa;

/// The captain's voice: records push-to-talk from the microphone,
/// transcribes it and classifies it as one of the cabin announcements.
public sealed class CaptainPa : IDisposable
{
    private readonly Microphone _mic;
    private Recognizer? _recognizer;
    /// One decode at a time.
    private readonly SemaphoreSlim _recognising = new(1, 1);
    /// Set by Dispose under a lock on _recognising, which the decode also holds.
    private bool _disposed;

    public CaptainPa(Speaker speaker)
    {
        _mic = new Microphone(speaker);
        Pack = new VoicePack(Path.Combine(AppData.Folder, "Speech"), ["speech"]);
    }

    public VoicePack Pack { get; }

    public bool Recording => _mic.Recording;

    public void Start() => _mic.Start();

    public float[] Stop() => _mic.Stop();

    /// The words the recording holds, or empty when the speech files
    /// are not here yet.
    public async Task<string> TranscribeAsync(float[] samples, string prompt = "")
    {
        if (!Pack.Ready) return "";
        // Only one transcription runs at a time. Later calls wait their turn and are not dropped.
        await _recognising.WaitAsync();
        try
        {
            // Below normal, so the decode does not compete with the
            // rest of the app.
            return await Task.Run(() =>
            {
                // Task.Run uses a pool thread, so its priority is put back in the finally block
                // before the thread returns to the pool.
                var thread = Thread.CurrentThread;
                var was = thread.Priority;
                thread.Priority = ThreadPriority.BelowNormal;
                try
                {
                    // The recognizer is created on first use, under the semaphore, so only one is
                    // ever created. The lock keeps Dispose from freeing it mid-decode, and after
                    // Dispose none is made.
                    lock (_recognising)
                    {
                        if (_disposed) return "";
                        _recognizer ??= new Recognizer(Pack.PathOf("speech"));
                        return _recognizer.Transcribe(samples, prompt, 2);
                    }
                }
                finally { thread.Priority = was; }
            });
        }
        finally { _recognising.Release(); }
    }

    /// Names of the microphones.
    public static IReadOnlyList<string> Microphones() => Microphone.Names();

    /// Classifies a push-to-talk recording. Null when it says nothing,
    /// the words were not understood, or the voice is not here yet.
    public async Task<Announcement?> HandleAsync(float[] samples, FlightPhase phase)
    {
        // 16000 / 2 is half a second at 16 kHz, the rate this check assumes, so anything shorter
        // returns null without transcribing.
        if (samples.Length < Recognizer.SampleRate / 2) return null; // under half a second is a stray tap
        if (!Pack.Ready) return null;
        return PaClassifier.Classify(await TranscribeAsync(samples), phase);
    }

    public void Dispose()
    {
        _mic.Stop();
        lock (_recognising)
        {
            _disposed = true;
            _recognizer?.Dispose();
        }
    }
}
