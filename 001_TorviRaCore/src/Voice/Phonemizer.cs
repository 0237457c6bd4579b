using System.Text;
using System.Text.RegularExpressions;

namespace TorviRa.Core.Voice;

/// <summary>
/// Converts text to the Kokoro phoneme alphabet using the public-domain CMU
/// pronouncing dictionary (~134k words). Unknown words fall back to a crude
/// letter-to-sound guess. Emphatically an English approximation: fine for
/// cabin announcements, but it will never rival espeak-ng's proper phoneticiser.
/// </summary>
public sealed class Phonemizer
{
    private readonly Dictionary<string, string[]> _words;
    private readonly Dictionary<string, string> _overrides;

    public Phonemizer(Dictionary<string, string[]> words, Dictionary<string, string>? overrides = null)
    {
        _words = words;
        _overrides = overrides ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <param name="overridesPath">TSV of `word<TAB>phonemes` lines, used when
    /// a word's phoneme output is unusable. Edit it as announcements reveal
    /// problem words; no rebuild needed.</param>
    public static Phonemizer Load(string dictionaryPath, string? overridesPath = null)
    {
        var words = new Dictionary<string, string[]>(140_000, StringComparer.Ordinal);
        foreach (var line in File.ReadLines(dictionaryPath))
        {
            // Text after '#' is a comment; a line with no space after its first character (blank,
            // or a word with no phones) is skipped.
            string entry = line.Split('#')[0].Trim();
            int space = entry.IndexOf(' ');
            // Only the first pronunciation of a word is kept: variant entries are dropped and
            // TryAdd never replaces an earlier entry.
            if (space <= 0 || entry.Contains('(')) continue; // skip variants (WORD(1))
            // Keys are stored exactly as written and looked up with ordinal comparison, so Word
            // only finds them via its lower-cased form.
            words.TryAdd(entry[..space],
                entry[(space + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (overridesPath is not null && File.Exists(overridesPath))
            foreach (var line in File.ReadLines(overridesPath))
            {
                var parts = line.Split('\t');
                // Lines without exactly one tab are ignored, and a later line for the same word
                // replaces an earlier one.
                if (parts.Length == 2 && !line.StartsWith('#')) overrides[parts[0].Trim()] = parts[1].Trim();
            }

        return new(words, overrides);
    }

    /// <summary>
    /// A word may hold one internal apostrophe ("don't"); a number may hold one decimal point.
    /// Anything else, such as hyphens or quotes, is dropped.
    /// </summary>
    private static readonly Regex Token = new(@"[A-Za-z]+(?:'[A-Za-z]+)?|\d+(?:\.\d+)?|[.,!?;:—…]",
        RegexOptions.Compiled);

    // British spelling forms, tried when an American one is not in the dictionary.
    private static readonly (string From, string To)[] BritishSpellings =
    {
        ("is", "iz"), ("our", "or"), ("tre", "ter"), ("ogue", "og"),
        ("ae", "e"), ("ll", "l"), ("yse", "yze"),
    };

    // Aviation terms and place names, built in rather than left to the
    // optional overrides file.
    private static readonly Dictionary<string, string> Aviation = new(StringComparer.Ordinal)
    {
        ["wind"] = "W IH1 N D", ["winds"] = "W IH1 N D Z",           // "wind" is a homograph
        ["niner"] = "N AY1 N ER0",                                    // phonetic "9" in callsigns
        // Place names the dictionary mispronounces.
        ["edinburgh"] = "EH1 D IH0 N B AH0 R AH0", ["vantaa"] = "V AA1 N T AA0",
        ["glasgow"] = "G L AA1 Z G OW0", ["leicester"] = "L EH1 S T ER0",
        ["worcester"] = "W UH1 S T ER0", ["gloucester"] = "G L AO1 S T ER0",
        ["reykjavik"] = "R EY1 K Y AH0 V IH2 K", ["schiphol"] = "S K IH1 P HH OW2 L",
        ["qnh"] = "K Y UW1 EH1 N EY1 CH", ["qfe"] = "K Y UW1 EH1 F IY1",
        ["atis"] = "EY1 T IH0 S", ["sid"] = "S IH1 D", ["vor"] = "V IY1 OW1 AA1 R",
        ["ndb"] = "EH1 N D IY1 B IY1", ["dme"] = "D IY1 EH1 M IY1",
    };

    private static readonly string[] LetterNames =
    {
        "EY1", "B IY1", "S IY1", "D IY1", "IY1", "EH1 F", "JH IY1", // A-G
        "EY1 CH", "AY1", "JH EY1", "K EY1", "EH1 L", "EH1 M", "EH1 N", "OW1", // H-O
        "P IY1", "K Y UW1", "AA1 R", "EH1 S", "T IY1", "Y UW1", "V IY1", // P-V
        "D AH1 B AH0 L Y UW0", "EH1 K S", "W AY1", "Z IY1", // W-Z
    };

    public string Phonemize(string text, bool british)
    {
        // Numbers are turned into words before tokenising, so the Token pattern sees no digits
        // after this.
        text = Numbers.Expand(text)
            .Replace('–', '—').Replace(" - ", " — "); // en-dash reads as "minus" to espeak

        var sb = new StringBuilder();
        foreach (Match m in Token.Matches(text))
        {
            string token = m.Value;
            if (token.Length == 1 && ".,!?;:—…".Contains(token[0]))
            {
                // Removes the space left after the previous word so punctuation attaches to it,
                // e.g. "gate ten ." becomes "gate ten.".
                if (sb.Length > 0 && sb[^1] == ' ') sb.Length--; // no space before punctuation
                sb.Append(token).Append(' ');
            }
            else sb.Append(Word(token, british)).Append(' ');
        }
        return sb.ToString().Trim();
    }

    /// <summary>Phonemes for a single word: override, aviation term, dictionary,
    /// acronym letters, a British spelling variant, a compound split, then the
    /// spelling guesser.</summary>
    public string Word(string word, bool british)
    {
        // Overrides come back as written, never passed through Map, so they must already be in the
        // output alphabet.
        if (_overrides.TryGetValue(word, out string? overridden)) return overridden;
        string lower = word.ToLowerInvariant();
        if (Aviation.TryGetValue(lower, out string? aviation)) return Map(aviation.Split(' '), lower, british);
        if (_words.TryGetValue(lower, out string[]? arpabet)) return Map(arpabet, lower, british);
        // Runs after the dictionary lookup, so an all-capitals word the dictionary knows is read
        // as a word, not spelled out.
        if (word.Length <= 4 && word.All(char.IsUpper)) // acronym → letter names
            return string.Join(" ", word.Select(c => Letter(c, british)));
        foreach (var (from, to) in BritishSpellings)
        {
            // Replace acts on every occurrence, so "colour" tries "color" but a word with the
            // pattern twice has both changed.
            string alternative = lower.Replace(from, to);
            if (alternative != lower && _words.TryGetValue(alternative, out arpabet))
                return Map(arpabet, lower, british);
        }
        // Compounds ("boardingpass") join two known words: try each split point
        // with at least three letters on either side.
        for (int i = 3; i <= lower.Length - 3; i++)
        {
            // With the three-letter minimum, "boardingpass" tries "boa|rdingpass" first and stops
            // at the first split whose halves are both known.
            string prefix = lower.Substring(0, i), suffix = lower.Substring(i);
            if (!Known(prefix) || !Known(suffix)) continue;
            // The suffix's primary stress becomes secondary.
            return Word(prefix, british) + Word(suffix, british).Replace("ˈ", "ˌ");
        }
        return Map(Spelling.Guess(lower), lower, british);
    }

    private bool Known(string word) => Aviation.ContainsKey(word) || _words.ContainsKey(word);

    public static string Letter(char c, bool british)
    {
        // Anything outside A–Z, including digits, gives an index out of range and returns an empty
        // string.
        int i = char.ToLowerInvariant(c) - 'a';
        if (i < 0 || i > 25) return "";
        // Index 25 is Z, read "zed" in British mode.
        string name = i == 25 && british ? "Z EH1 D" : LetterNames[i];
        return Map(name.Split(' '), "", british);
    }

    /// <summary>ARPABET → Kokoro tokens, with vowel normalisation.</summary>
    public static string Map(string[] arpabet, string spelling, bool british)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < arpabet.Length; i++)
        {
            string phone = arpabet[i];
            // The length test stops a stress digit being taken from a two-character phone; every
            // stressed vowel phone in use has three characters.
            char stress = phone.Length > 2 && char.IsDigit(phone[^1]) ? phone[^1] : '\0';
            string bare = stress != '\0' ? phone[..^1] : phone;
            string? nextPhone = i + 1 < arpabet.Length ? arpabet[i + 1] : null;
            // Checks the raw next phone for a stress digit, i.e. whether it is a vowel. This
            // decides whether R is sounded in British mode.
            bool nextStressed = nextPhone is not null && char.IsDigit(nextPhone[^1]);
            // True when R follows and the phone after R is not a vowel (or there is none), e.g.
            // "near" or "fierce", where British speech drops the R.
            bool preR = british && nextPhone == "R" && (i + 2 >= arpabet.Length
                        || !char.IsDigit(arpabet[i + 2][^1])); // R-coloured vowel before a consonant or word end

            string ipa = bare switch
            {
                "IH" => preR ? "ɪə" : "ɪ",
                "IY" when preR => "ɪə",
                "IY" => british && stress is '1' or '2' ? "iː" : "i",
                "EY" => preR ? "ɛː" : "A",
                "EH" => preR ? "ɛː" : "ɛ",
                "AE" => preR ? "ɛː" : (british ? "a" : "æ"),
                "UH" => preR ? "ʊə" : "ʊ",
                "UW" => preR ? "ʊə" : (british ? "uː" : "u"),
                "AY" when preR => "Iə",
                "AY" => "I",
                "AW" when preR => "Wə",
                "AW" => "W",
                "AA" => british ? (spelling.Contains('o') && !spelling.Contains('a') ? "ɒ" : "ɑː") : "ɑ",
                "AH" => stress is '1' or '2' ? "ʌ" : "ə",
                "AO" => !british ? "ɔ"
                    : nextPhone != "R" && spelling.Contains('o') && !Regex.IsMatch(spelling, "au|aw|al|ough|oar|our|or") ? "ɒ"
                    : "ɔː",
                "ER" => british ? (stress is '1' or '2' ? "ɜː" : "ə") // non-rhotic
                    : (stress is '1' or '2' ? "ɜɹ" : "əɹ"),
                "OW" => british ? "Q" : "O",
                "OY" => "Y",
                "B" => "b", "CH" => "ʧ", "D" => "d", "DH" => "ð", "F" => "f",
                "G" => "ɡ", "HH" => "h", "JH" => "ʤ", "K" => "k", "L" => "l",
                "M" => "m", "N" => "n", "NG" => "ŋ", "P" => "p",
                "R" => british && !nextStressed ? "" : "ɹ", // non-rhotic
                "S" => "s", "SH" => "ʃ", "T" => "t", "TH" => "θ", "V" => "v",
                "W" => "w", "Y" => "j", "Z" => "z", "ZH" => "ʒ",
                _ => "",
            };
            // Unknown phones and British silent R make nothing, so no stress mark is left without
            // a vowel.
            if (ipa.Length == 0) continue;
            if (stress == '1') sb.Append('ˈ');
            else if (stress == '2') sb.Append('ˌ');
            sb.Append(ipa);
        }
        return sb.ToString();
    }
}
