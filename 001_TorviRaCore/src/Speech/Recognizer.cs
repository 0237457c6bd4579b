using System.Text;
using System.Text.RegularExpressions;
using Whisper.net;

namespace TorviRa.Core.Speech;

/// <summary>
/// Turns the plugin's 16 kHz audio into what was said. Offline, and the model
/// never leaves the machine. Thread-safe: requests queue behind one processor.
/// </summary>
public sealed class Recognizer : IDisposable
{
    public const int SampleRate = 16000;
    public const string DefaultPrompt =
        "Captain. Cabin crew. Skylark Regional. Seat belt sign. Turbulence. Descent. Doors to manual.";

    private readonly WhisperFactory _factory;
    private readonly object _lock = new();

    public Recognizer(string modelPath) => _factory = WhisperFactory.FromPath(modelPath);

    /// <param name="samples">Mono 16 kHz PCM.</param>
    /// <param name="prompt">Names and shapes worth getting right, from ContextPrompt.</param>
    /// <param name="threads">Two is plenty for a few seconds; the sim is using the rest.</param>
    public string Transcribe(float[] samples, string prompt = "", int threads = 2)
    {
        // The factory is shared, so only one transcription runs at a time and the rest wait here.
        lock (_lock)
        {
            using var processor = _factory.CreateBuilder()
                .WithLanguage("en")
                .WithThreads(threads)
                // Every recording stands on its own; nothing the last one said
                // is worth carrying into it, and carrying it lets one passenger's
                // name bleed into the next.
                .WithNoContext()
                .WithPrompt(prompt.Length > 0 ? prompt : DefaultPrompt)
                .Build();

            var said = new StringBuilder();
            foreach (var segment in processor.ProcessAsync(samples).ToBlockingEnumerable())
                said.Append(segment.Text);
            // Segments are joined with nothing between them. Any spacing comes from the segment
            // text itself.
            return Clean(said.ToString());
        }
    }

    /// <summary>
    /// Whisper writes what it heard was not speech as bracketed asides, and a cabin
    /// reading "(music)" or "[BLANK_AUDIO]" back has not been understood, it has
    /// been quoted.
    /// </summary>
    public static string Clean(string text) => Regex.Replace(text, @"\[[^\]]*\]|\([^)]*\)", " ").Trim();

    public void Dispose() => _factory.Dispose();

    /// <summary>
    /// Linear resample.
    /// </summary>
    public static float[] Resample(float[] samples, int from, int to)
    {
        // Even the no-op path returns a new array, so the caller never shares the input.
        if (from == to || samples.Length == 0) return (float[])samples.Clone();
        // The long keeps length times rate from overflowing int. For example, 48000 samples from
        // 48000 to 16000 gives 16000.
        var output = new float[(long)samples.Length * to / from];
        var ratio = (double)from / to;
        for (var i = 0; i < output.Length; i++)
        {
            var position = i * ratio;
            var index = (int)position;
            // The last input sample is repeated rather than read past the end.
            var next = Math.Min(index + 1, samples.Length - 1);
            output[i] = (float)(samples[index] + (samples[next] - samples[index]) * (position - index));
        }
        return output;
    }
}
