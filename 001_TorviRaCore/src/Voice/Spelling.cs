namespace TorviRa.Core.Voice;

/// <summary>
/// Last-resort letter-to-sound guess for a word simultaneously absent from the
/// CMU dictionary and from any United Kingdom spelling variant. A handful of
/// rules rather than a trained model: real coverage comes from the dictionary,
/// United Kingdom respellings and overrides. Output is ARPABET with 0/1/2
/// stress digits, converted by Phonemizer.Map along with the regular entries.
/// </summary>
public static class Spelling
{
    /// <summary>
    /// Order matters: the first matching pattern wins, so longer spellings must come before their
    /// prefixes ("tion" before "t", "ch" before "c").
    /// </summary>
    private static readonly (string Pattern, string[] Phones)[] Rules =
    {
        ("tion", ["SH", "AH0", "N"]), ("sion", ["ZH", "AH0", "N"]),
        ("ough", ["AO1"]), ("augh", ["AO1"]), ("tch", ["CH"]), ("sch", ["SH"]), ("igh", ["AY1"]),
        ("ch", ["CH"]), ("sh", ["SH"]), ("th", ["TH"]), ("ph", ["F"]), ("ck", ["K"]), ("qu", ["K", "W"]),
        ("ng", ["NG"]), ("kh", ["K"]), ("gh", ["G"]), ("wh", ["W"]), ("dj", ["JH"]), ("zh", ["ZH"]),
        ("ee", ["IY1"]), ("oo", ["UW1"]), ("ea", ["IY1"]), ("ai", ["EY1"]), ("ay", ["EY1"]), ("oa", ["OW1"]),
        ("ou", ["AW1"]), ("ei", ["EY1"]), ("ie", ["IY1"]), ("aa", ["AA1"]), ("au", ["AW1"]), ("oi", ["OY1"]),
        ("oy", ["OY1"]), ("ey", ["EY1"]), ("ue", ["UW1"]), ("ui", ["UW1"]), ("eu", ["OY1"]),
        ("a", ["AA1"]), ("e", ["EH1"]), ("i", ["IY1"]), ("o", ["OW1"]), ("u", ["UW1"]), ("y", ["IY1"]),
        ("b", ["B"]), ("d", ["D"]), ("f", ["F"]), ("g", ["G"]), ("h", ["HH"]), ("j", ["Y"]), ("k", ["K"]),
        ("l", ["L"]), ("m", ["M"]), ("n", ["N"]), ("p", ["P"]), ("r", ["R"]), ("s", ["S"]), ("t", ["T"]),
        ("v", ["V"]), ("w", ["W"]), ("x", ["K", "S"]), ("z", ["Z"]),
    };

    public static string[] Guess(string word)
    {
        var phones = new List<string>();
        int i = 0;
        while (i < word.Length)
        {
            // A trailing "e" is silent on words longer than three letters.
            if (word[i] == 'e' && i == word.Length - 1 && word.Length > 3) break;

            // A "c" is soft before e, i or y and hard otherwise; "ch" and "ck" are left to the table.
            if (word[i] == 'c' && (i + 1 == word.Length || word[i + 1] is not ('h' or 'k')))
            {
                // Handled before the rule table, because the table has no entry for a plain "c".
                phones.Add(i + 1 < word.Length && "eiy".Contains(word[i + 1]) ? "S" : "K");
                i++;
                continue;
            }

            (string Pattern, string[] Phones) rule = Rules.FirstOrDefault(r =>
                string.CompareOrdinal(word, i, r.Pattern, 0, r.Pattern.Length) == 0);
            // Digits, apostrophes and letters with accents have no rule and are skipped.
            if (rule.Pattern is null) { i++; continue; } // unmappable character
            phones.AddRange(rule.Phones);
            i += rule.Pattern.Length;
        }

        // The first vowel keeps its stress digit; every later vowel becomes secondary.
        bool seenStress = false;
        for (int p = 0; p < phones.Count; p++)
        {
            // Only vowel phones end in a stress digit, so consonants are left alone.
            if (!char.IsDigit(phones[p][^1])) continue;
            if (seenStress) phones[p] = phones[p][..^1] + "2";
            seenStress = true;
        }
        return phones.ToArray();
    }

}
