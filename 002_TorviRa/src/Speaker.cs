using System.Text.Json;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using TorviRa.Core;
using TorviRa.Core.Speech;
using TorviRa.Core.Voice;

namespace TorviRa;

/// <summary>
/// The pilot's choices for sound, the radio and the crew: one object that the settings pages
/// change and <see cref="Speaker.SaveSettings"/> writes.
/// </summary>
public sealed class SpeakerSettings
{
    /// <summary>Hear and talk to the tracker's ATC.</summary>
    public bool AtcOn { get; set; } = true;
    /// <summary>Hear the cabin crew.</summary>
    public bool CabinOn { get; set; } = true;
    /// <summary>GSX does the boarding and deboarding.</summary>
    public bool UseGsx { get; set; }
    /// <summary>The output device's name; empty for Windows' default.</summary>
    public string Device { get; set; } = "";
    /// <summary>The microphone's name; empty for Windows' default.</summary>
    public string Microphone { get; set; } = "";
    /// <summary>The captain's PA push-to-talk binding; empty when unset.</summary>
    public string PaButton { get; set; } = "";
    /// <summary>The radio push-to-talk binding; empty when unset.</summary>
    public string RadioButton { get; set; } = "";
    /// <summary>The first officer's help, 0 to 2 as FoHelp.</summary>
    public int FirstOfficer { get; set; }
    /// <summary>The aircraft flies its own step climbs.</summary>
    public bool OwnStepClimbs { get; set; }
    /// <summary>Serious events really fail something in the aircraft.</summary>
    public bool RealFailures { get; set; }
    /// <summary>Each role's gain, as a fraction.</summary>
    public double CabinGain { get; set; } = 1;
    public double PaGain { get; set; } = 1;
    public double AtcGain { get; set; } = 1;
}

/// <summary>
/// Every voice the tracker has: text through the phonemizer and Kokoro, the role's effect, and
/// out of the chosen device at the role's level. Each role plays one line after another; the
/// roles mix, so the cabin can talk over the radio as it would.
/// </summary>
public sealed class Speaker : IDisposable
{
    private static readonly string SettingsFile = Path.Combine(AppData.Folder, "settings.json");
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly MixingSampleProvider _mixer = new(WaveFormat.CreateIeeeFloatWaveFormat(Kokoro.SampleRate, 1)) { ReadFully = true };
    private readonly object _gate = new();
    /// <summary>Guards the dictionary and the model, which load for seconds; apart from _gate so the queue never waits on them.</summary>
    private readonly object _models = new();
    /// <summary>The end of each role's queue; the next line plays after it.</summary>
    private readonly Task[] _tails = [Task.CompletedTask, Task.CompletedTask, Task.CompletedTask];
    /// <summary>Lines queued or playing, per role.</summary>
    private readonly int[] _queued = new int[3];
    private readonly HashSet<Clip> _playing = [];
    /// <summary>Moves on at each Skip; lines queued before it are dropped.</summary>
    private int _generation;
    private WaveOut? _output;
    private string? _outputDevice;
    private Phonemizer? _phonemizer;
    private Kokoro? _kokoro;

    public Speaker()
    {
        // A missing or unreadable file gives the defaults.
        try
        {
            if (File.Exists(SettingsFile))
                Settings = JsonSerializer.Deserialize<SpeakerSettings>(File.ReadAllText(SettingsFile), Json) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        Pack = new VoicePack(Path.Combine(AppData.Folder, "Voices"));
    }

    /// <summary>The same object every time, so a page can hold it and change it later.</summary>
    public SpeakerSettings Settings { get; } = new();

    /// <summary>The voice pack: the Kokoro model, its voices and the pronouncing dictionary.</summary>
    public VoicePack Pack { get; }

    /// <summary>While an ATC line is queued or playing: the frequency is busy.</summary>
    public bool AtcTalking => Volatile.Read(ref _queued[(int)VoiceRole.Atc]) > 0;

    /// <summary>Writes the settings; a failure to write is left for the next change to retry.</summary>
    public void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(AppData.Folder);
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(Settings, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The output devices by name, without Windows' default, which the pages add first.</summary>
    public static IReadOnlyList<string> Devices() =>
        Enumerable.Range(0, WaveOut.DeviceCount).Select(i => WaveOut.GetCapabilities(i).ProductName).ToList();

    /// <summary>
    /// Says a line in a Kokoro voice or blend. Completes once it has played, after the role's
    /// earlier lines; an error the pilot should read comes as an InvalidOperationException.
    /// </summary>
    public Task SayAsync(string text, string voice, VoiceEffect effect, VoiceRole role)
    {
        // Synthesis starts now, while the role's earlier lines are still playing.
        Task<float[]> audio = Task.Run(() => Synthesise(text, voice, effect));
        return Enqueue(role, audio);
    }

    /// <summary>The passenger-call chime, one tone or two, in the role's queue. It needs no pack.</summary>
    public Task ChimeAsync(bool twoTone, VoiceRole role) => Enqueue(role, Task.FromResult(Audio.Chime(Kokoro.SampleRate, twoTone)));

    /// <summary>The chime as the captain's PA opens; nobody waits for it, so it swallows its own errors.</summary>
    public async Task PlayChimeAsync()
    {
        try { await ChimeAsync(false, VoiceRole.Captain); }
        catch (Exception ex) when (ex is InvalidOperationException) { }
    }

    /// <summary>The captain's own PA as the microphone recorded it, through the cabin speakers in the PA's queue.</summary>
    public Task PlayPaAsync(float[] recording) => Enqueue(VoiceRole.Captain, Task.Run(() =>
        Audio.Apply(Recognizer.Resample(recording, Recognizer.SampleRate, Kokoro.SampleRate), VoiceEffect.Cabin, Kokoro.SampleRate)));

    /// <summary>The blocked-transmission squeal, at once over whoever is talking on the radio.</summary>
    public async Task PlayBlockedAsync()
    {
        try { await PlayAsync(Audio.Blocked(Kokoro.SampleRate), VoiceRole.Atc); }
        catch (Exception ex) when (ex is InvalidOperationException) { }
    }

    /// <summary>An impact heard through the airframe, on the cabin's level.</summary>
    public Task BangAsync(bool heavy) => Enqueue(VoiceRole.Crew, Task.FromResult(Audio.Bang(heavy, Kokoro.SampleRate)));

    /// <summary>Stops what is playing and drops what is queued; their tasks complete quietly.</summary>
    public void Skip()
    {
        lock (_gate)
        {
            _generation++;
            _mixer.RemoveAllMixerInputs();
            foreach (Clip clip in _playing) clip.Done.TrySetResult();
            _playing.Clear();
        }
    }

    public void Dispose()
    {
        Skip();
        lock (_gate)
        {
            _output?.Dispose();
            _output = null;
        }
        lock (_models)
        {
            _kokoro?.Dispose();
            _kokoro = null;
        }
    }

    private Task Enqueue(VoiceRole role, Task<float[]> audio)
    {
        lock (_gate)
        {
            Interlocked.Increment(ref _queued[(int)role]);
            Task line = PlayAfterAsync(_tails[(int)role], audio, role, _generation);
            // The next line waits for this one whether it played or failed.
            _tails[(int)role] = line.ContinueWith(_ => { }, TaskScheduler.Default);
            return line;
        }
    }

    private async Task PlayAfterAsync(Task before, Task<float[]> audio, VoiceRole role, int generation)
    {
        try
        {
            await before;
            float[] samples = await audio;
            if (generation != Volatile.Read(ref _generation)) return;
            await PlayAsync(samples, role);
        }
        finally { Interlocked.Decrement(ref _queued[(int)role]); }
    }

    /// <summary>Text → phonemes → Kokoro → the effect, on a pool thread.</summary>
    private float[] Synthesise(string text, string voice, VoiceEffect effect)
    {
        if (!Pack.Ready) throw new InvalidOperationException("The voices aren't installed. Download them in Settings.");
        Phonemizer phonemizer;
        Kokoro kokoro;
        lock (_models)
        {
            // Loaded once, on first use: the dictionary and the model take a few seconds.
            _phonemizer ??= Phonemizer.Load(Pack.PathOf("dictionary")!);
            _kokoro ??= new Kokoro(Pack.PathOf("model")!, Pack.PathOf("voices")!);
            phonemizer = _phonemizer;
            kokoro = _kokoro;
        }
        // The dictionary is American; the British voices' names start with 'b'.
        string phonemes = phonemizer.Phonemize(text, voice.TrimStart().StartsWith('b'));
        try
        {
            return Audio.Apply(kokoro.Speak(phonemes, voice), effect, Kokoro.SampleRate);
        }
        catch (ArgumentException ex)
        {
            // Kokoro's "No voice called …" for a voice the pack lacks.
            throw new InvalidOperationException(ex.Message + " Download the voices again in Settings.", ex);
        }
    }

    /// <summary>The role's level: its gain from the Settings page's sliders.</summary>
    private float Level(VoiceRole role) => (float)(role switch
    {
        VoiceRole.Crew => Settings.CabinGain,
        VoiceRole.Captain => Settings.PaGain,
        _ => Settings.AtcGain,
    });

    /// <summary>Mixes the samples in at the role's level; completes when the last has gone out.</summary>
    private Task PlayAsync(float[] samples, VoiceRole role)
    {
        float level = Level(role);
        float[] scaled = samples.Select(s => Math.Clamp(s * level, -1f, 1f)).ToArray();
        var clip = new Clip(scaled, _mixer.WaveFormat);
        lock (_gate)
        {
            Open();
            _playing.Add(clip);
            _mixer.AddMixerInput(clip);
        }
        return clip.Done.Task.ContinueWith(_ => { lock (_gate) _playing.Remove(clip); }, TaskScheduler.Default);
    }

    /// <summary>Opens the chosen device, or reopens it when the choice has changed.</summary>
    private void Open()
    {
        string wanted = Settings.Device;
        if (_output is not null && _outputDevice == wanted) return;
        _output?.Dispose();
        _output = null;
        // WAVE_MAPPER (-1) is Windows' default; an unplugged device falls back to it too.
        int number = Devices().ToList().IndexOf(wanted);
        var output = new WaveOut { DeviceNumber = wanted.Length > 0 && number >= 0 ? number : -1 };
        try
        {
            output.Init(new SampleToWaveProvider16(_mixer));
            output.Play();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            output.Dispose();
            throw new InvalidOperationException("The sound output couldn't be opened. Choose another one in Settings.", ex);
        }
        // A device that goes away stops playback; the next line opens one again.
        output.PlaybackStopped += (_, _) => Interlocked.CompareExchange(ref _output, null, output);
        _output = output;
        _outputDevice = wanted;
    }

    /// <summary>One line in the mixer; Done completes once the mixer has read the last of it.</summary>
    private sealed class Clip(float[] samples, WaveFormat format) : ISampleProvider
    {
        private int _at;

        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public WaveFormat WaveFormat => format;

        public int Read(Span<float> buffer)
        {
            int count = Math.Min(buffer.Length, samples.Length - _at);
            samples.AsSpan(_at, count).CopyTo(buffer);
            _at += count;
            // Fewer than asked for takes the clip out of the mixer.
            if (_at >= samples.Length) Done.TrySetResult();
            return count;
        }
    }
}
