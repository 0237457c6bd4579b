using TorviRa.Core.Voice;

namespace TorviRa.Core.Tests;

/// <summary>
/// The part of Speaker.SayAsync that runs without the Kokoro model: the pack's dictionary,
/// text to phonemes to the model's tokens, and the effect baked into what is played (job 42).
/// </summary>
public sealed class VoiceTests : IDisposable
{
    private readonly string _dictionary = Path.Combine(Path.GetTempPath(), "torvira-dict-" + Guid.NewGuid().ToString("N") + ".txt");
    private readonly Phonemizer _phonemizer;

    public VoiceTests()
    {
        // The CMU dictionary's own layout: lower-case words, variants and comments skipped.
        File.WriteAllLines(_dictionary,
        [
            ";;; a comment line", "welcome W EH1 L K AH0 M", "aboard AH0 B AO1 R D", "aboard(2) AH0 B OW1 R D",
            "gate G EY1 T", "ten T EH1 N", "seat S IY1 T", "fourteen F AO2 R T IY1 N", "c S IY1",
            "color K AH1 L ER0", "one W AH1 N", "thousand TH AW1 Z AH0 N D", "and AH0 N D", "five F AY1 V",
        ]);
        _phonemizer = Phonemizer.Load(_dictionary);
    }

    public void Dispose() => File.Delete(_dictionary);

    [Fact]
    public void TextBecomesPhonemesInTheVoicesAccentAndEveryPhonemeIsAModelToken()
    {
        // SayAsync reads a voice whose name starts with 'b' as British.
        string british = _phonemizer.Phonemize("Welcome aboard, gate 10.", true);
        string american = _phonemizer.Phonemize("Welcome aboard, gate 10.", false);

        Assert.Equal("wˈɛlkəm əbˈɔːd, ɡˈAt tˈɛn.", british);
        Assert.Equal("wˈɛlkəm əbˈɔɹd, ɡˈAt tˈɛn.", american);
        Assert.Equal(british.Length, Kokoro.Tokens(british).Length);
        Assert.Equal([british], Kokoro.Chunks(british));
    }

    [Fact]
    public void NumbersAreReadAsWordsAndUnknownWordsAreSpelledOrGuessed()
    {
        Assert.Equal(_phonemizer.Phonemize("one thousand and five", true), _phonemizer.Phonemize("1005", true));
        // A seat reads as its number and its letter, not as one made-up word.
        Assert.Equal(_phonemizer.Phonemize("seat fourteen C", true), _phonemizer.Phonemize("seat 14C", true));
        // A British spelling finds the American entry; a short capitalised word is spelled out,
        // with "zed" in the British voices.
        Assert.Equal("kˈʌlə", _phonemizer.Phonemize("colour", true));
        Assert.Equal("zˈɛd ˈɛs", _phonemizer.Phonemize("ZS", true));
        Assert.Equal("zˈi ˈɛs", _phonemizer.Phonemize("ZS", false));
        // A word in no dictionary falls to the spelling guess, stressed on its first vowel.
        Assert.Equal("tˈQvˌiː", _phonemizer.Phonemize("Torvi", true));
        Assert.Equal(["CH", "UW1", "K"], Spelling.Guess("chuck"));
    }

    [Fact]
    public void EffectsAreBakedIntoAChimeAtTheSameLevel()
    {
        float[] chime = Audio.Chime(24000, twoTone: true);
        float[] cabin = Audio.Apply(chime, VoiceEffect.Cabin);
        float[] radio = Audio.Apply(chime, VoiceEffect.Radio);
        float[] none = Audio.Apply(chime, VoiceEffect.None);

        // Two notes 0.45 s apart, each 1.1 s long.
        Assert.Equal(37200, chime.Length);
        // The cabin's last reflection is 135 ms later; the radio adds its static tail.
        Assert.Equal(chime.Length + 3240, cabin.Length);
        Assert.Equal(chime.Length + 4000, radio.Length);
        Assert.Equal(0.8f, cabin.Max(MathF.Abs), 3);
        Assert.Equal(0.8f, radio.Max(MathF.Abs), 3);
        Assert.Equal(radio, Audio.Apply(chime, VoiceEffect.Radio));
        Assert.NotSame(chime, none);
        Assert.Equal(chime, none);
    }
}
