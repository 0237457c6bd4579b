using System.Text.RegularExpressions;

namespace TorviRa.Core.Atc;

/// <summary>
/// Turns loose spoken English into something the software can act on.
///
/// A pilot says "descend flight level two five zero" in many ways, and speech
/// recognition garbles it further ("one one eight decimal two", "tree", "niner").
///
/// This deliberately works word by word rather than matching whole phrases, so a
/// phrasing nobody wrote down still yields the words and numbers it contains.
/// </summary>
public static class Understand
{
    // Spoken numbers a speech recogniser writes out, with their common variants.
    // Digits are accepted as they are.
    private static readonly Dictionary<string, string> Spoken = new()
    {
        ["zero"] = "0", ["oh"] = "0",
        ["one"] = "1", ["won"] = "1",
        ["two"] = "2", ["too"] = "2",
        ["three"] = "3", ["tree"] = "3",
        ["four"] = "4", ["for"] = "4", ["fower"] = "4",
        ["five"] = "5", ["fife"] = "5",
        ["six"] = "6",
        ["seven"] = "7",
        ["eight"] = "8", ["ate"] = "8",
        ["nine"] = "9", ["niner"] = "9",
    };

    // Teens and tens, which a recogniser may write out as a single word.
    private static readonly Dictionary<string, int> Tens = new()
    {
        ["ten"] = 10, ["eleven"] = 11, ["twelve"] = 12, ["thirteen"] = 13,
        ["fourteen"] = 14, ["fifteen"] = 15, ["sixteen"] = 16, ["seventeen"] = 17,
        ["eighteen"] = 18, ["nineteen"] = 19,
        ["twenty"] = 20, ["thirty"] = 30, ["forty"] = 40, ["fifty"] = 50,
        ["sixty"] = 60, ["seventy"] = 70, ["eighty"] = 80, ["ninety"] = 90,
    };

    // NATO, for spelling out an airport letter by letter.
    public static readonly string[] Alphabet =
    {
        "alpha", "bravo", "charlie", "delta", "echo", "foxtrot", "golf", "hotel", "india",
        "juliet", "kilo", "lima", "mike", "november", "oscar", "papa", "quebec", "romeo",
        "sierra", "tango", "uniform", "victor", "whiskey", "xray", "yankee", "zulu",
    };

    // Words that end an airport name spoken after a diversion request.
    static readonly HashSet<string> NameEnds = new()
        {"please", "immediate", "immediately", "now", "request", "requesting", "runway",
         "for", "with", "and", "via", "echo", "earths", "elite", "airport", "airfield", "field",
         "approach", "ils", "asap", "as", "due", "because", "we", "were",
         "mayday", "pan", "panpan", "heading", "descend", "descending", "climb", "maintain",
         "decimal"};

    public static List<string> Tokens(string text)
    {
        // These joins must happen before punctuation is stripped. Afterwards "x-ray" would be the
        // two words "x ray" and miss the NATO lookup.
        string t = text.ToLowerInvariant().Replace("x-ray", "xray").Replace("take-off", "takeoff").Replace("take off", "takeoff")
                       .Replace("go-around", "go around").Replace("'", "");
        // Letters and digits written together are split apart ("ba123").
        // A decimal keeps its point as "decimal".
        t = Regex.Replace(t, @"(\d)\.(\d)", "$1 decimal $2");
        // This runs only after the decimal point has become "decimal". Otherwise "118.2" would
        // lose its point here and read as the digits 1182.
        t = Regex.Replace(t, @"[^a-z0-9 ]+", " ");
        t = Regex.Replace(t, @"([a-z])(\d)", "$1 $2");
        t = Regex.Replace(t, @"(\d)([a-z])", "$1 $2");
        var words = t.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();

        var tokens = new List<string>();
        for (int k = 0; k < words.Count; k++)
        {
            var w = words[k];
            // This is a stricter test than Spoken alone. The ambiguous words never count as a
            // number for their neighbour, so "for too" cannot make each other numeric.
            bool Numeric(int at) => at >= 0 && at < words.Count
                && (Regex.IsMatch(words[at], @"^\d+$") || (Spoken.ContainsKey(words[at]) && words[at] is not ("to" or "for" or "too" or "oh")));

            if (Regex.IsMatch(w, @"^\d+$"))
            {
                // A written number becomes one token per digit ("250" is "2","5","0"). Every
                // reader below expects digits one token at a time.
                tokens.AddRange(w.Select(c => c.ToString()));
                continue;
            }

            // "too"/"for"/"oh" are numbers in Spoken, but only count as one when
            // a neighbouring word is a number too, or the word before was read as one ("seven oh oh").
            if (Spoken.TryGetValue(w, out var digit) && (w is not ("for" or "too" or "oh") || Numeric(k - 1) || Numeric(k + 1)
                || (k > 0 && Spoken.TryGetValue(words[k - 1], out var before) && tokens.Count > 0 && tokens[^1] == before)))
                tokens.Add(digit);
            else if (w == "to" && Numeric(k - 1) && Numeric(k + 1))
                tokens.Add("2"); // a "to" between two numbers is a misheard two
            else if (Tens.TryGetValue(w, out var ten))
            {
                // A tens word followed by a non-zero unit joins it: "twenty five" is 25.
                var value = ten;
                // Only 20 and up take a following unit, and never a zero. "twenty zero" stays 20
                // then 0, and "fifteen five" stays 15 then 5. "for" and "too" join only before a
                // number, so "one twenty for spacing" stays 120.
                if (ten >= 20 && k + 1 < words.Count && Spoken.TryGetValue(words[k + 1], out var unit) && unit != "0"
                    && (words[k + 1] is not ("for" or "too") || Numeric(k + 2)))
                {
                    value += int.Parse(unit, System.Globalization.CultureInfo.InvariantCulture);
                    // The unit word has been folded into the value, so it is skipped rather than
                    // read again as its own digit.
                    k++;
                }
                tokens.AddRange(value.ToString(System.Globalization.CultureInfo.InvariantCulture).Select(c => c.ToString()));
            }
            else if (w is "point" or "dot")
                tokens.Add("decimal"); // "123 point 45" reads the same as "123 decimal 45"
            else if (w == "center") tokens.Add("centre");
            else tokens.Add(w);
        }
        return tokens;
    }

    /// <summary>
    /// The number whose digits start at i, at most maxDigits of them, scaled by a following
    /// "thousand" or "hundred", and how many tokens it used.
    /// </summary>
    static (int? Number, int Used) Number(List<string> t, int i, int maxDigits = 6)
    {
        int start = i;
        var digits = new System.Text.StringBuilder();
        // The token count includes scale words. With maxDigits 2, "2 7 0" yields 27 and leaves the
        // "0" for the caller.
        while (i < t.Count && t[i].Length == 1 && char.IsDigit(t[i][0]) && digits.Length < maxDigits)
            digits.Append(t[i++]);
        if (digits.Length == 0) return (null, 0);
        int n = int.Parse(digits.ToString(), System.Globalization.CultureInfo.InvariantCulture);
        if (i < t.Count && t[i] == "thousand") { n *= 1000; i++;
            // Only a following hundreds value is added. "5 thousand 3 hundred" gives 5000 + 300 =
            // 5300, while "5 thousand 3" stays 5000 and leaves the 3.
            var (extra, used) = Number(t, i, 1); // "five thousand three hundred" is 5300
            if (extra is >= 100 and < 1000) { n += extra.Value; i += used; }
        }
        else if (i < t.Count && t[i] == "hundred") { n *= 100; i++;
            var (extra, used) = Number(t, i, 2); // "two hundred fifty" is 250
            if (extra is > 0 and < 100) { n += extra.Value; i += used; }
        }
        // Used counts the digits plus any "thousand"/"hundred" consumed, so callers can look at
        // the word after the number.
        return (n, i - start);
    }

    /// <summary>
    /// This gives the first position where the words appear consecutively, or -1 when they never do
    /// or the phrase is longer than the sentence.
    /// </summary>
    static int Find(List<string> t, params string[] phrase)
    {
        for (int i = 0; i + phrase.Length <= t.Count; i++)
            if (phrase.Select((w, k) => t[i + k] == w).All(x => x)) return i;
        return -1;
    }

    static bool Has(List<string> t, params string[] phrase) => Find(t, phrase) >= 0;

    /// <summary>
    /// Whether this sentence is for this aircraft.
    ///
    /// The digits heard anywhere in the sentence are joined together and must contain the
    /// flight number, or its last three digits for a longer one. Without a flight number,
    /// the callsign words are looked for instead.
    /// </summary>
    public static bool HasCallsign(List<string> t, string flightDigits)
    {
        var heard = string.Concat(t.Where(x => x.Length == 1 && char.IsDigit(x[0])));
        // Without a flight number, only the callsign words are checked. Digits play no part.
        if (flightDigits.Length == 0) return t.Contains("echo") || t.Contains("elite");
        // For "4123" the tail is "123". The heard digits "1 2 3" then match even when the first
        // digit was dropped.
        var tail = flightDigits.Length > 3 ? flightDigits[^3..] : flightDigits;
        return heard.Contains(tail, StringComparison.Ordinal);
    }

    public static Heard Parse(string text, string flightDigits = "")
    {
        var t = Tokens(text);
        bool addressed = HasCallsign(t, flightDigits);
        // flightLevel is set only when the level came from "flight level"/"fl", not from a plain
        // altitude.
        string? runway = null; int? altitude = null, heading = null; bool flightLevel = false;
        int? speed = null, altimeter = null;
        string? squawk = null, frequency = null, directTo = null;

        for (int i = 0; i < t.Count; i++)
        {
            switch (t[i])
            {
                case "runway":
                    // Only runways 01 to 36 are accepted. The suffix is read from the token right
                    // after the digits used.
                    if (Number(t, i + 1, 2) is { Number: int rn } && rn is >= 1 and <= 36)
                    {
                        var side = i + 1 + Number(t, i + 1, 2).Used < t.Count
                            ? t[i + 1 + Number(t, i + 1, 2).Used] switch
                            {
                                "left" or "l" => "L", "right" or "r" => "R", "centre" or "c" => "C", _ => "",
                            }
                            : "";
                        // The number is always two digits: "runway nine left" becomes "09L".
                        runway = $"{rn:00}{side}";
                    }
                    break;
                case "level" or "fl": // "flight level three five zero"
                    if (t[i] == "fl" || (i > 0 && t[i - 1] == "flight"))
                    { if (Number(t, i + 1, 3).Number is int fn && fn is >= 10 and <= 600) { altitude = fn * 100; flightLevel = true; } }
                    break;
                case "climb" or "altitude" or "maintain" or "descend":
                    // The first level or altitude in the sentence wins. Later ones are ignored.
                    if (altitude != null) break;
                    // Skip the filler words before the number. A flight level that follows
                    // is left to the "level" case.
                    int at = i + 1;
                    while (at < t.Count && t[at] is "to" or "and" or "maintain" or "altitude") at++;
                    // This leaves "flight level" to the "level" case, which scales by 100. Reading
                    // it here would take 240 as feet.
                    if (at < t.Count && t[at] is "flight" or "fl") break; // "...to flight level two four zero"
                    // Plain altitudes in feet, 500 to 20000: "five thousand" gives 5000.
                    if (Number(t, at, 6) is { Number: int al } && al is >= 500 and <= 20000)
                    { altitude = al; break; }
                    break;
                case "heading":
                    if (Number(t, i + 1, 3) is { Number: int hd } && hd is >= 1 and <= 360) heading = hd;
                    break;
                case "speed" or "knots":
                    int s = t[i] == "speed" ? (Number(t, i + 1, 3) is { Number: int sp } ? sp : 0) : 0;
                    // The loop walks back to the first of the run of digit tokens before "knots".
                    // For "2 5 0 knots", j ends at the "2", and for "2 hundred 5 0 knots" too.
                    if (t[i] == "knots" && i > 0) // "two five zero knots": find the number before the unit
                    { int j = i - 1; while (j > 0 && (t[j - 1] == "hundred" || t[j - 1].Length == 1 && char.IsDigit(t[j - 1][0]))) j--; s = Number(t, j, 3) is { Number: int sn } ? sn : 0; }
                    // Speeds outside 100 to 400 knots leave any earlier value untouched.
                    if (s is >= 100 and <= 400) speed = s;
                    break;
                case "squawk" or "squawking":
                    {
                        var sq = string.Concat(t.Skip(i + 1).TakeWhile(x => x.Length == 1 && char.IsDigit(x[0])).Take(4));
                        // A squawk is exactly four digits, each 0 to 7. "7 7 0 0" is accepted and
                        // "1 2 8 0" is not.
                        if (sq.Length == 4 && sq.All(c => c <= '7')) squawk = sq;
                        break;
                    }
                case "altimeter" or "qnh":
                    {
                        var q = Number(t, i + 1, 4).Number;
                        // Two ranges are taken: inches times 100 (2992) or hectopascals (1013).
                        if (q is >= 2700 and <= 3200 or >= 900 and <= 1100) altimeter = q;
                        break;
                    }
                // "direct oakey" and "direct to oakey" are direct to the fix OAKEY
                case "direct":
                case "direct to":
                    // "direct to oakey" skips the "to" and takes the next word. A "to" between
                    // digits has already become "2" in Tokens.
                    if (i + 1 < t.Count && t[i + 1] != "to") directTo = t[i + 1].ToUpperInvariant();
                    else if (i + 2 < t.Count) directTo = t[i + 2].ToUpperInvariant();
                    break;
            }
            // A frequency: three digits, "decimal", then up to three more ("one one eight decimal two").
            if (frequency == null && t.Count >= i + 5 && t[i + 3] == "decimal")
            {
                string head = string.Concat(t.Skip(i).Take(3)), fraction = string.Concat(t.Skip(i + 4).TakeWhile(x => x.Length == 1 && char.IsDigit(x[0])).Take(3));
                // Only 110 to 139 is taken. The fraction is padded to three digits: "1 1 8 decimal
                // 2" gives "118.200".
                if (Regex.IsMatch(head, "^1[1-3]\\d$") && fraction.Length > 0) frequency = head + "." + fraction.PadRight(3, '0');
            }
        }

        var intent = IntentOf(t);
        // Within a mayday or pan call, the request that comes with it.
        var emergency = intent is Intent.Mayday or Intent.Pan
            ? EmergencyRequest(t).GetValueOrDefault() : default;
        // The airport is only looked for when a diversion was asked for.
        var whereTo = intent == Intent.RequestDiversion || emergency == Intent.RequestDiversion ? AirportAsked(t) : null;

        // Digits that are the pilot's own callsign do not count as other digits heard.
        var heard = string.Concat(t.Where(x => x.Length == 1 && char.IsDigit(x[0])));
        if (flightDigits.Length > 0)
        {
            var tail = flightDigits.Length > 3 ? flightDigits[^3..] : flightDigits;
            // The full flight number is removed first, else its tail, and only once. Whatever
            // digits remain mean some other number was spoken.
            var at = heard.IndexOf(flightDigits, StringComparison.Ordinal);
            (at, int len) = at >= 0 ? (at, flightDigits.Length) : (heard.IndexOf(tail, StringComparison.Ordinal), tail.Length);
            if (at >= 0) heard = heard.Remove(at, len);
        }

        // The instruction flags are matched as phrases, so "hold short" is true however the rest
        // of the sentence is worded.
        return new Heard(intent, addressed, runway, altitude, flightLevel, heading, speed, squawk, frequency, altimeter, directTo,
            Has(t, "hold", "short") || Has(t, "holding", "short"),
            Has(t, "cleared", "takeoff") || (Has(t, "clear", "for", "takeoff") || Has(t, "cleared", "for", "takeoff")),
            Has(t, "cleared", "to", "land") || Has(t, "clear", "to", "land") || Has(t, "cleared", "land"),
            Has(t, "line", "up") || Has(t, "lining", "up") || Has(t, "lineup"),
            text,
            heard.Length > 0,
            whereTo,
            emergency);
    }

    /// <summary>The airport named after a diversion request or a place word ("divert to",
    /// "vectors to", "at", "into"), either spelled out in four NATO letters or as up to
    /// three words, if one was named.</summary>
    public static string? AirportAsked(List<string> t)
    {
        int where = -1;
        // The first word found in this list order is used, not the earliest in the sentence. Kind
        // 1 words need "to", "towards" or "for" after them; the divert words do not.
        foreach (var (w, kind) in new[] { ("divert", 1), ("diversion", 1), ("diverting", 1), ("vectors", 1), ("proceed", 1), ("at", 0), ("into", 0) })
        {
            var at = t.IndexOf(w);
            if (at < 0) continue;
            var after = at + 1;
            if (kind == 1 && after < t.Count && t[after] is "to" or "towards" or "for") after++;
            // "vectors" or "proceed" with no "to"/"for" after it names no place, so the search
            // goes on to the next word.
            if (kind == 0 || after > at + 1 || (w is "divert" or "diversion" or "diverting")) { where = after; break; }
        }
        if (where < 0 || where >= t.Count) return null;
        // "the" and "to" in front of the name are not part of it.
        while (where < t.Count && t[where] is "the" or "to") where++;

        // Four NATO letters spell out an airport code.
        var spelled = t.Skip(where).Take(4).Select(w => Array.IndexOf(Alphabet, w)).ToList();
        // Exactly four NATO words give the code: "echo golf lima lima" gives "EGLL".
        if (spelled.Count == 4 && spelled.All(i => i >= 0))
            return new string(spelled.Select(i => (char)('A' + i)).ToArray());
        // The name stops at a NameEnds word or a digit, and is at most three words.
        var name = t.Skip(where).TakeWhile(w => !NameEnds.Contains(w) && !(w.Length == 1 && char.IsDigit(w[0]))).Take(3).ToList();
        // A lone "land" or "final" is part of the phrasing, not an airport.
        return name.Count > 0 && name is not ["land"] and not ["final"]
            ? string.Join(" ", name) : null;
    }

    /// <summary>A pilot stating a condition or asking what the choices are, which the
    /// controller has to answer before there is anything to say.</summary>
    static Intent? EmergencyRequest(List<string> t)
    {
        // The first matching request wins, so the order of these checks decides between
        // overlapping phrasings.
        if (Has(t, "continue") && (Has(t, "destination") || Has(t, "as", "planned") || Has(t, "on", "course")) || Has(t, "continuing", "to", "destination")) return Intent.ContinueToDestination;
        if (Has(t, "return") || Has(t, "returning") || Has(t, "back", "to") && !Has(t, "read", "back") || Has(t, "turn", "back") || Has(t, "come", "back")) return Intent.RequestReturn;
        if (Has(t, "nearest") || Has(t, "closest")) return Intent.RequestNearest;
        if (Has(t, "options") || Has(t, "suitable") || Has(t, "alternatives") || Has(t, "somewhere", "to", "land") || Has(t, "need", "to", "land") || Has(t, "vectors", "to", "land") || Has(t, "land", "as", "soon") || Has(t, "where", "can", "we", "land")) return Intent.RequestOptions;
        if (Has(t, "divert") || Has(t, "diversion") || Has(t, "diverting") || AirportAsked(t) is not null && (Has(t, "vectors") || Has(t, "proceed"))) return Intent.RequestDiversion;
        // "hold short", "hold position" and "holding point" are ground instructions and do not
        // count as a holding request.
        if (Has(t, "hold") && !Has(t, "hold", "short") && !Has(t, "hold", "position") || Has(t, "holding") && !Has(t, "holding", "point") && !Has(t, "holding", "decimal") && !Has(t, "holding", "short") && !Has(t, "holding", "position") || Has(t, "orbit") || Has(t, "delay", "vectors") || Has(t, "some", "time") || Has(t, "more", "time") || Has(t, "checklist") || Has(t, "checklists") || Has(t, "time", "to", "sort") || Has(t, "work", "it", "out") || Has(t, "troubleshoot")) return Intent.RequestHolding;
        if (Has(t, "ready") && !Has(t, "departure") && !Has(t, "takeoff") && (Has(t, "approach") || Has(t, "continue") || Has(t, "proceed") || Has(t, "vectors") || Has(t, "now"))) return Intent.ReadyToContinue;
        return null;
    }

    private static Intent IntentOf(List<string> t)
    {
        // Cancelling an emergency outranks declaring one, and distress outranks
        // everything else.
        if (Has(t, "cancel") && (t.Contains("mayday") || t.Contains("pan") || t.Contains("panpan") || t.Contains("emergency"))) return Intent.CancelEmergency;
        // A mayday outranks a pan, which outranks every routine intent below.
        if (Has(t, "mayday")) return Intent.Mayday;
        if (Has(t, "pan", "pan") || Has(t, "panpan")) return Intent.Pan;
        if (Has(t, "unable")) return Intent.Unable;
        if (Has(t, "standby") || Has(t, "stand", "by")) return Intent.Standby;
        if (Has(t, "say", "again")) return Intent.SayAgain;
        if (Has(t, "radio", "check")) return Intent.RadioCheck;
        // Emergency requests before the operational ones, because a sentence about a
        // system failure also contains words that otherwise read as a routine query.
        if (EmergencyRequest(t) is { } emergency) return emergency;
        // Operational requests. "Request" is the reliable anchor; without it the
        // individual words are too thin to act on.
        if (Has(t, "request") || Has(t, "requesting") || Has(t, "like"))
        {
            // Within a request, clearance is checked before taxi and vectors, so "request IFR
            // clearance and taxi" reads as a clearance.
            if (Has(t, "clearance") || Has(t, "ifr")) return Intent.RequestClearance;
            if (Has(t, "push") || Has(t, "start") || Has(t, "pushback")) return Intent.RequestPushStart;
            if (Has(t, "taxi")) return Intent.RequestTaxi;
            if (Has(t, "vectors") || Has(t, "vector") || Has(t, "radar", "vectors")) return Intent.RequestVectors;
            if (Has(t, "higher") || Has(t, "climb")) return Intent.RequestHigher;
            if (Has(t, "lower") || Has(t, "descent") || Has(t, "descend")) return Intent.RequestLower;
            if (Has(t, "direct")) return Intent.RequestDirect;
        }
        if (Has(t, "ready", "for", "departure") || Has(t, "ready", "for", "takeoff") || Has(t, "ready", "to", "go") || Has(t, "fully", "ready")) return Intent.ReadyForDeparture;
        if (Has(t, "wilco") || Has(t, "will", "comply")) return Intent.Wilco;
        if (Has(t, "negative")) return Intent.Negative;
        if (Has(t, "affirm") || Has(t, "affirmative")) return Intent.Affirm;
        if (Has(t, "with", "you") || Has(t, "passing") || Has(t, "climbing") || Has(t, "descending") || Has(t, "good", "morning") || Has(t, "good", "evening") || Has(t, "good", "day") || Has(t, "hello")) return Intent.CheckIn;
        if (Has(t, "roger") || Has(t, "copied") || Has(t, "copy")) return Intent.Roger;
        // Any non-empty sentence with no recognised intent is taken as a readback. Only an empty
        // one is Unknown.
        return t.Count > 0 ? Intent.Readback : Intent.Unknown;
    }
}
