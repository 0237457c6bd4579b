using System;
using System.IO;
using System.Linq;

namespace TorviRa.Core.Voice;

/// <summary>
/// PCM processing for cabin-audio voices: effects, chimes, warning sounds, WAV output.
/// Mono, 24 kHz, float [-1, 1].
/// </summary>
public static class Audio
{
    /// <summary>
    /// Bakes an effect into the buffer.
    /// </summary>
    public static float[] Apply(float[] samples, VoiceEffect effect, int rate = Kokoro.SampleRate) => effect switch
    {
        VoiceEffect.Cabin => Cabin(samples, rate),
        VoiceEffect.Radio => Radio(samples, rate),
        VoiceEffect.Phone => Normalise(BandPass(samples, rate, 300.0, 3400.0), 0.8f),
        _ => (float[])samples.Clone(),
    };

    /// <summary>
    /// Cabin loudspeaker: one 280–5000 Hz band-pass (cabinet, speaker and
    /// room), summed with 45 ms and 135 ms reflections and normalised to a
    /// consistent level.
    /// </summary>
    public static float[] Cabin(float[] samples, int rate)
    {
        // The band-pass runs before the reflections are mixed in, so the echoes carry the same
        // 280–5000 Hz colour as the direct sound.
        float[] filtered = BandPass(samples, rate, 280.0, 5000.0);
        // At 24000 Hz this is 1080 samples; the second reflection sits at three times that offset,
        // 3240 samples or 135 ms.
        int pre = rate * 45 / 1000;
        // The buffer grows by the longest reflection offset so the last echo index, i + pre * 3,
        // always stays in range.
        var outp = new float[filtered.Length + pre * 3];
        for (int i = 0; i < filtered.Length; i++)
        {
            // Accumulates with += because the reflection writes from earlier samples have already
            // landed at this index.
            outp[i] += filtered[i];
            outp[i + pre] += filtered[i] * 0.22f;
            outp[i + pre * 3] += filtered[i] * 0.08f;
        }
        // Summing the echoes can lift the peak above the input, so the level is reset here rather
        // than trusting the gains.
        return Normalise(outp, 0.8f);
    }

    /// <summary>
    /// Vintage-radio broadcast: warm band-pass, tanh saturation, a faint
    /// noise floor and a little soft static tail.
    /// </summary>
    public static float[] Radio(float[] samples, int rate, int seed = 7)
    {
        float[] filtered = BandPass(samples, rate, 350.0, 3000.0);
        var rng = new Random(seed);
        // At 24000 Hz the static tail is 4000 samples, about 167 ms, and fades linearly from 0.05
        // to zero.
        int tail = rate / 6;
        var outp = new float[filtered.Length + tail];
        for (int i = 0; i < filtered.Length; i++)
        {
            // The input is doubled before tanh so speech reaches the saturating part of the curve;
            // tanh keeps s within (-1, 1).
            float s = MathF.Tanh(filtered[i] * 2.2f);
            // The same seed always gives the same noise floor, so identical input renders
            // identically.
            outp[i] = s * 0.75f + ((float)(rng.NextDouble() * 2 - 1) * 0.012f);
        }
        for (int i = 0; i < tail; i++)
        {
            outp[filtered.Length + i] = (float)(rng.NextDouble() * 2 - 1) * 0.05f * (1f - (float)i / tail);
        }
        return Normalise(outp, 0.8f);
    }

    /// <summary>High-pass at <paramref name="low"/>, then low-pass at <paramref name="high"/>.</summary>
    public static float[] BandPass(float[] samples, int rate, double low, double high) =>
        Biquad(Biquad(samples, rate, low, highPass: true), rate, high, highPass: false);

    /// <summary>
    /// Second-order Butterworth-style section: dividing sin(w) by about √2 sets Q near 0.707. The
    /// cutoff must stay below rate / 2, or w passes π and the coefficients no longer describe the
    /// intended filter.
    /// </summary>
    private static float[] Biquad(float[] x, int rate, double cutoff, bool highPass)
    {
        double w = 2 * Math.PI * cutoff / rate;
        double alpha = Math.Sin(w) / 1.414;
        double cos = Math.Cos(w);
        double b0, b1, b2;
        if (highPass)
        {
            b0 = (1 + cos) / 2;
            b1 = -(1 + cos);
            b2 = (1 + cos) / 2;
        }
        else
        {
            b0 = (1 - cos) / 2;
            b1 = 1 - cos;
            b2 = (1 - cos) / 2;
        }
        double a0 = 1 + alpha;
        double a1 = -2 * cos;
        double a2 = 1 - alpha;
        var y = new float[x.Length];
        // The filter state starts at zero on each call, so every buffer is filtered from silence
        // and nothing carries over between calls.
        double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
        for (int i = 0; i < x.Length; i++)
        {
            // Direct form I, with every coefficient divided by a0 so the recurrence is normalised.
            double outSample = (b0 * x[i] + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2) / a0;
            x2 = x1;
            x1 = x[i];
            y2 = y1;
            y1 = outSample;
            y[i] = (float)outSample;
        }
        return y;
    }

    /// <summary>Scales the buffer so its loudest sample reaches <paramref name="peak"/>; silence is returned as is.</summary>
    public static float[] Normalise(float[] samples, float peak)
    {
        float max = samples.Length == 0 ? 0f : samples.Max(MathF.Abs);
        // A near-silent buffer would give a huge scale factor, so it is returned unchanged; this
        // also covers the empty case, where max is 0.
        if (max < 1e-6f) return samples;
        float scale = peak / max;
        return samples.Select(s => s * scale).ToArray();
    }

    /// <summary>
    /// A passenger-call instrument: single-tone (G5) or double-tone
    /// (A5→F5). A sine with a soft octave-up partial, 10 ms attack,
    /// exponential decay and no pre-ring.
    /// </summary>
    public static float[] Chime(int rate = Kokoro.SampleRate, bool twoTone = false)
    {
        // 880 Hz and 698.5 Hz are A5 and F5; 784 Hz is G5.
        double[] freqs = twoTone ? new[] { 880.0, 698.5 } : new[] { 784.0 };
        int noteLen = (int)(rate * 1.1);
        int gap = (int)(rate * 0.45);
        // Notes start 0.45 s apart but each lasts 1.1 s, so in the two-tone case they overlap and
        // the length is gap + noteLen, 37200 samples at 24 kHz.
        var outp = new float[gap * (freqs.Length - 1) + noteLen];
        for (int n = 0; n < freqs.Length; n++)
        {
            for (int i = 0; i < noteLen; i++)
            {
                double t = (double)i / rate;
                // Linear attack over 10 ms times a decay of e^(-3.2t), which has fallen to about
                // 3% by the end of the note at 1.1 s.
                double env = Math.Min(1, t / 0.010) * Math.Exp(-t * 3.2);
                double s = Math.Sin(2 * Math.PI * freqs[n] * t) + 0.3 * Math.Sin(2 * Math.PI * freqs[n] * 2 * t);
                // Notes are summed with += because they overlap; a peak of 1.3 × 0.35 per note
                // keeps the sum below 1 without normalising.
                outp[n * gap + i] += (float)(s * env * 0.35);
            }
        }
        return outp;
    }

    /// <summary>
    /// The blocked signal: 0.8 s of a 37 Hz-gated 1150 Hz tone and a
    /// wavering 1810 Hz tone over deterministic noise, band-passed
    /// 350–3000 Hz.
    /// </summary>
    public static float[] Blocked(int rate = Kokoro.SampleRate, int seed = 11)
    {
        var rng = new Random(seed);
        int n = (int)(rate * 0.8);
        var outp = new float[n];
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / rate;
            // A 20 ms fade in and an 80 ms fade out; (0.8 - t) stays positive because t never
            // reaches 0.8.
            double env = Math.Min(1, t / 0.02) * Math.Min(1, (0.8 - t) / 0.08);
            double tones = Math.Sin(2 * Math.PI * 1150 * t) * Math.Sin(2 * Math.PI * 37 * t) + 0.5 * Math.Sin(2 * Math.PI * 1810 * t + 3 * Math.Sin(2 * Math.PI * 9 * t));
            outp[i] = (float)((tones * 0.5 + (rng.NextDouble() * 2 - 1) * 0.35) * env);
        }
        return Normalise(BandPass(outp, rate, 350, 3000), 0.7f);
    }

    /// <summary>
    /// An impact: a thump sweeping from 140 Hz down to 45 Hz, a sharp noise
    /// burst, a gated creak and a rumble, band-passed 30–2500 Hz.
    /// <paramref name="heavy"/> lengthens it and its decays.
    /// </summary>
    public static float[] Bang(bool heavy = false, int rate = Kokoro.SampleRate, int seed = 23)
    {
        var rng = new Random(seed);
        double durSeconds = heavy ? 1.6 : 1.1;
        int n = (int)(rate * durSeconds);
        var outp = new float[n];
        double phase = 0;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / rate;
            // The pitch starts at 140 Hz and glides towards 45 Hz with an 80 ms time constant.
            double thumpHz = 45 + 95 * Math.Exp(-t / 0.08);
            // Phase is accumulated sample by sample so the sweep stays continuous; sin(2π·f(t)·t)
            // would distort the glide.
            phase += 2 * Math.PI * thumpHz / rate;
            double thump = Math.Sin(phase) * Math.Exp(-t / (heavy ? 0.22 : 0.15));
            double burst = (rng.NextDouble() * 2 - 1) * Math.Exp(-t / 0.012);
            double creak = (rng.NextDouble() * 2 - 1) * Math.Exp(-Math.Abs(t - 0.06) / 0.05)
                         * (Math.Sin(2 * Math.PI * 23 * t) > 0.3 ? 1.0 : 0.2) * 0.35;
            double rumble = (rng.NextDouble() * 2 - 1) * Math.Exp(-t / (heavy ? 0.6 : 0.35)) * 0.25;
            outp[i] = (float)(thump + burst * 0.9 + creak + rumble);
        }
        float[] shaped = BandPass(outp, rate, 30, 2500);
        int tail = (int)(rate * 0.1);
        // A 100 ms linear fade onto the end cuts off the rumble without a click; the last sample
        // is multiplied by 0.
        for (int i = 0; i < tail; i++) shaped[n - 1 - i] *= (float)i / tail;
        return Normalise(shaped, heavy ? 0.95f : 0.8f);
    }

    /// <summary>
    /// Writes a canonical 44-byte-header, 16-bit PCM mono WAV. Samples outside [-1, 1] are clipped
    /// rather than wrapped.
    /// </summary>
    public static void WriteWav(string path, float[] samples, int rate = Kokoro.SampleRate)
    {
        using var w = new BinaryWriter(File.Create(path));
        int dataLen = samples.Length * 2;
        // The RIFF size counts everything after this field: 36 header bytes plus the data.
        w.Write("RIFF"u8.ToArray()); w.Write(36 + dataLen);
        w.Write("WAVEfmt "u8.ToArray()); w.Write(16);
        w.Write((short)1); w.Write((short)1);
        // Byte rate is rate × 2 because each mono 16-bit frame takes 2 bytes.
        w.Write(rate); w.Write(rate * 2);
        w.Write((short)2); w.Write((short)16);
        w.Write("data"u8.ToArray()); w.Write(dataLen);
        foreach (float s in samples) w.Write((short)Math.Clamp(s * 32767, -32768, 32767));
    }
}
