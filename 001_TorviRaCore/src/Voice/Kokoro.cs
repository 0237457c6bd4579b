/*
 * Converts IPA phoneme text into 24 kHz mono PCM by running an ONNX Kokoro model. Speak splits the
 * text with Chunks, maps each chunk to ids with the static Vocab, and takes a 256-float style row
 * from Style. Style loads voices from a zip of .npy packs, blends them, and caches the result by
 * the full voice string. The model call runs under _lock, so one instance can take concurrent
 * Speak calls, but they run one at a time. The constructor reads the model's input metadata once,
 * and every later Run depends on it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace TorviRa.Core.Voice;

/// <summary>
/// Kokoro-82M text-to-speech: IPA phonemes in, 24 kHz mono float PCM out.
/// Chunked at the model's token limit, voices blendable with weights.
/// </summary>
public sealed class Kokoro : IDisposable
{
    public const int SampleRate = 24000;
    /// <summary>
    /// Token budget per chunk before padding; with the two pad ids a model input holds at most 512
    /// ids.
    /// </summary>
    private const int MaxTokens = 510;

    private readonly InferenceSession _session;
    private readonly string _voicesPath;
    private readonly Dictionary<string, float[]> _voices = new();
    /// <summary>
    /// Guards only _session.Run; the voice cache uses its own lock on _voices.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _tokensName;
    private readonly Type _speedType;

    public Kokoro(string modelPath, string voicesPath, int threads = 2)
    {
        var options = new SessionOptions
        {
            IntraOpNumThreads = threads,
            InterOpNumThreads = 1,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
        };
        _session = new InferenceSession(modelPath, options);
        _voicesPath = voicesPath;
        // Newer exports rename the token input; detect rather than hard-code.
        _tokensName = _session.InputMetadata.ContainsKey("input_ids") ? "input_ids" : "tokens";
        // If the model has no "speed" input, the type falls back to float.
        _speedType = _session.InputMetadata.TryGetValue("speed", out var meta) ? meta.ElementType : typeof(float);
    }

    public IReadOnlyList<string> VoiceNames()
    {
        using var zip = ZipFile.OpenRead(_voicesPath);
        // Lists pack entry names without the ".npy" extension, in ordinal sort order.
        return [.. zip.Entries.Select(e => Path.GetFileNameWithoutExtension(e.Name)).Order()];
    }

    private static readonly Dictionary<char, long> Vocab = BuildVocab();

    private static Dictionary<char, long> BuildVocab()
    {
        const string symbols = ";:,.!?—…\"()“” ̃"
                         + "ʣʥʦʨᵝꭧAIOQSTWYᵊ" + "abcdefhijklmnopqrstuvwxyz"
                         + "ɑɐɒæβɔɕçɖðʤəɚɛɜɟɡɥɨɪʝɯɰŋɳɲɴøɸθœɹɾɻʁɽʂʃʈʧʊʋʌɣɤχʎʒʔˈˌːʰʲ↓→↗↘ᵻ";
        long[] ids =
        {
            1, 2, 3, 4, 5, 6, 9, 10, 11, 12, 13, 14, 15, 16, 17,
            18, 19, 20, 21, 22, 23, 24, 25, 31, 33, 35, 36, 39, 41,
            42, 43, 44, 45, 46, 47, 48, 50, 51, 52, 53, 54, 55, 56,
            57, 58, 59, 60, 61, 62, 63, 64, 65, 66, 67, 68, 69, 70,
            71, 72, 75, 76, 77, 78, 80, 81, 82, 83, 85, 86, 87, 90,
            92, 99, 101, 102, 103, 110, 111, 112, 113, 114, 115, 116,
            118, 119, 120, 123, 125, 126, 128, 129, 130, 131, 132,
            133, 135, 136, 138, 139, 140, 142, 143, 147, 148, 156,
            157, 158, 162, 164, 169, 171, 172, 173, 177,
        };
        // Symbols and ids pair by position, so a length mismatch fails at type initialisation
        // rather than shifting every later id.
        if (symbols.Length != ids.Length)
            throw new InvalidOperationException($"Vocab mismatch: {symbols.Length} symbols, {ids.Length} ids.");
        return symbols.Select((c, i) => (c, ids[i])).ToDictionary(p => p.c, p => p.Item2);
    }

    /// <summary>Phoneme string → token ids (unknown symbols dropped).</summary>
    public static long[] Tokens(string phonemes) =>
        phonemes.Where(Vocab.ContainsKey).Select(c => Vocab[c]).ToArray();

    /// <summary>
    /// Speaks an IPA phoneme string with the named voice or blend ("a+b" /
    /// "a*0.6+b" sums weighted style vectors). An eighth of a second of
    /// silence is appended per chunk.
    /// </summary>
    public float[] Speak(string phonemes, string voice, float speed = 1f)
    {
        var audio = new List<float>();
        foreach (string chunk in Chunks(phonemes))
        {
            long[] tokens = Tokens(chunk);
            // A chunk made only of unknown symbols produces no audio and no trailing silence.
            if (tokens.Length == 0) continue;
            // The style row is chosen by the unpadded token count, for example 40 tokens selects
            // row 40.
            float[] style = Style(voice, tokens.Length);

            // The new array is all zeros, so copying from index 1 leaves id 0 at both ends.
            var ids = new long[tokens.Length + 2]; // pad-framed
            tokens.CopyTo(ids, 1);
            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor(_tokensName,
                    new DenseTensor<long>(ids.AsMemory(), new[] { 1, ids.Length })),
                NamedOnnxValue.CreateFromTensor("style",
                    new DenseTensor<float>(style.AsMemory(), new[] { 1, style.Length })),
                _speedType == typeof(int)
                    ? NamedOnnxValue.CreateFromTensor("speed",
                        new DenseTensor<int>(new[] { (int)Math.Round(speed) }.AsMemory(), new[] { 1 }))
                    : NamedOnnxValue.CreateFromTensor("speed",
                        new DenseTensor<float>(new[] { speed }.AsMemory(), new[] { 1 })),
            };
            lock (_lock)
            {
                using var results = _session.Run(inputs);
                // Only the first model output is used, and it is read as a flat run of float
                // samples.
                audio.AddRange(results.First().AsEnumerable<float>());
            }
            audio.AddRange(new float[3000]); // 0.125 s
        }
        return audio.ToArray();
    }

    /// <summary>Splits phonemes into ≤ <see cref="MaxTokens"/>-token chunks on spaces.</summary>
    public static IEnumerable<string> Chunks(string phonemes)
    {
        var sb = new StringBuilder();
        int used = 0;
        foreach (string word in phonemes.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // The +1 counts the space that will follow the word, so "ab cd" costs 3 + 3 = 6 when
            // both letters are in the vocab.
            int len = Tokens(word).Length + 1;
            // Flushes before overflowing, unless the buffer is empty. A single word of more than
            // 510 tokens therefore still becomes its own oversized chunk.
            if (used + len > MaxTokens && sb.Length > 0)
            {
                yield return sb.ToString().Trim();
                sb.Clear(); used = 0;
            }
            sb.Append(word).Append(' ');
            used += len;
            // Flush at a clause boundary once past 60% of the limit, so a
            // long passage yields pieces of comparable length.
            if (used > MaxTokens * 0.6 && word.Length > 0 && ".!?;".Contains(word[^1]))
            {
                yield return sb.ToString().Trim();
                sb.Clear(); used = 0;
            }
        }
        // Emits whatever is left. Empty or all-space input yields nothing, and Speak then returns
        // an empty array.
        if (sb.Length > 0) yield return sb.ToString().Trim();
    }

    /// <summary>Style vector for a voice or weighted blend, indexed by token count.</summary>
    private float[] Style(string voice, int tokens)
    {
        float[] pack;
        lock (_voices)
        {
            // A blend is cached under its exact spelling, so "a+b" and "b+a" are loaded and stored
            // separately.
            if (!_voices.TryGetValue(voice, out pack!))
            {
                using var zip = ZipFile.OpenRead(_voicesPath);
                float[]? sum = null;
                float weight = 0;
                foreach (string part in voice.Split('+'))
                {
                    var bits = part.Split('*');
                    // A missing or unparsable weight counts as 1, and parsing ignores the current
                    // culture. For example, "a*3+b" gives (3a + b) / 4.
                    float w = bits.Length == 2 && float.TryParse(bits[1], CultureInfo.InvariantCulture, out var v) ? v : 1f;
                    using Stream stream = (zip.GetEntry(bits[0].Trim() + ".npy")
                        ?? throw new ArgumentException($"No voice called {bits[0]}."))
                        .Open();
                    // The sum is sized from the first voice. Later vectors add only over the
                    // shared length.
                    float[] vec = Npy.ReadFloats(stream);
                    sum ??= new float[vec.Length];
                    for (int i = 0; i < Math.Min(sum.Length, vec.Length); i++) sum[i] += vec[i] * w;
                    weight += w;
                }
                pack = sum!;
                // Dividing by the total weight makes the result a weighted average rather than a
                // sum.
                for (int i = 0; i < pack.Length; i++) pack[i] /= weight;
                _voices[voice] = pack;
            }
        }
        // Row count is pack length / 256. Token counts past the last row reuse the last row.
        int row = Math.Clamp(tokens, 0, pack.Length / 256 - 1);
        return pack.AsSpan(row * 256, 256).ToArray();
    }

    public void Dispose() => _session.Dispose();
}

/// <summary>Minimal .npy reading — float32 rows from the voice packs.</summary>
public static class Npy
{
    public static float[] ReadFloats(Stream stream)
    {
        using var r = new BinaryReader(stream);
        byte[] magic = r.ReadBytes(6);
        // Checks the 0x93 byte followed by the ASCII "NUMPY".
        if (magic.Length < 6 || magic[0] != 0x93 || Encoding.ASCII.GetString(magic, 1, 5) != "NUMPY")
            throw new InvalidDataException("Not a .npy file.");
        byte major = r.ReadByte();
        r.ReadByte();
        // Version 1 headers store their length in 2 bytes; any other major version is read as a
        // 4-byte length.
        int headerLen = major == 1 ? r.ReadUInt16() : (int)r.ReadUInt32();
        string header = Encoding.ASCII.GetString(r.ReadBytes(headerLen));
        // Only the dtype is checked. Shape and order in the header are ignored, and the data is
        // returned flat.
        if (!header.Contains("'<f4'"))
            throw new InvalidDataException("Expected float32 data.");
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        byte[] bytes = ms.ToArray();
        // Any remainder of fewer than 4 bytes at the end is dropped.
        var data = new float[bytes.Length / 4];
        Buffer.BlockCopy(bytes, 0, data, 0, data.Length * 4);
        return data;
    }
}
