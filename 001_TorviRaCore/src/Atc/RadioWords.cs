/*
 * Decides whether a controller's free text may be used. Allowed rejects empty or over-long text
 * and collects the lower-cased words of the given place names. It then requires every word token
 * of the text to be in All, among those place words, or a short upper-case code. Finally the whole
 * text must consist of plain characters. Word splits both the place names and the text, so both
 * are tokenised alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorviRa.Core.Atc;

/// <summary>
/// Closed vocabulary for the controller's free text (<see cref="Allowed"/>): a text passes only if every word
/// is a standard radio word, a word of one of the given place names, or a short upper-case code, and the whole
/// text keeps to plain characters.
/// </summary>
public static partial class RadioWords
{
    public static bool Allowed(string text, IEnumerable<string> places)
    {
        // Empty text would also fail Plain, but it is rejected here before any work is done; 400
        // characters pass and 401 do not.
        if (text.Length > 400 || text.Length == 0) return false;
        // Words of the given place names are allowed too
        var names = new HashSet<string>(places.SelectMany(p => Word().Matches(p)).Select(m => m.Value.ToLowerInvariant()),
            StringComparer.Ordinal);
        // Characters between tokens are skipped by this loop and are judged only by Plain at the
        // end, so "cleared, runway" reaches the loop as two tokens.
        foreach (Match m in Word().Matches(text))
        {
            string w = m.Value;
            // Both set lookups use the lower-cased word, so "Cleared" matches "cleared". Code is
            // tested on the original casing, so "27L" passes while "27l" fails, and a
            // seven-character code fails.
            if (!All.Contains(w.ToLowerInvariant()) && !names.Contains(w.ToLowerInvariant()) && !Code().IsMatch(w))
                return false;
        }
        // Runs only after every word has passed: "climb @ five" has only allowed words but fails
        // here because "@" is not a plain character.
        return Plain().IsMatch(text);
    }

    /// <summary>
    /// A word starts with a letter or digit and may carry apostrophes and hyphens, so "you're" and
    /// "take-off" each stay a single token.
    /// </summary>
    [GeneratedRegex(@"[A-Za-z0-9][A-Za-z0-9'\-]*")] private static partial Regex Word();
    /// <summary>
    /// Anchored at both ends: one to six upper-case letters or digits and nothing else.
    /// </summary>
    [GeneratedRegex(@"^[A-Z0-9]{1,6}$")] private static partial Regex Code();
    /// <summary>
    /// Allows letters, digits, space, comma, full stop, apostrophe, hyphen and question mark only;
    /// the plus needs at least one character.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9 ,.'\-?]+$")] private static partial Regex Plain();

    /// <summary>The radio alphabet, numbers and the words of standard instructions, read-backs and airfield
    /// reports</summary>
    public static readonly HashSet<string> All = new(StringComparer.Ordinal)
    {
        "a", "able", "above", "advise", "affirm", "affirmative", "after", "again", "alpha", "already",
        "altimeter", "altitude", "and", "approach", "approved", "are", "arrival", "at",
        "behind", "below", "between", "bravo", "by", "calling", "center", "centre", "charlie", "check", "cleared",
        "clearance", "climb", "contact", "control", "correct", "course", "cross", "day", "decimal", "degrees",
        "delivery", "delta", "departure", "descend", "direct", "echo", "eight", "emergency", "established",
        "except", "expect", "feet", "final", "five", "fix", "flight", "fly", "for", "four", "foxtrot", "frequency", "from",
        "golf", "good", "ground", "has", "heading", "hold", "holding", "hotel", "how", "hundred", "identified",
        "ils", "india", "intentions", "is", "juliet", "kilo", "knots", "land", "left", "less", "level", "lima",
        "limit", "line", "localiser", "localizer", "maintain", "mayday", "mike", "miles", "minutes", "my",
        "negative", "nine", "niner", "no", "november", "of", "on", "one", "or", "oscar", "pan", "papa",
        "passing", "planned", "point", "position", "priority", "proceed", "push", "qnh", "quebec", "radio",
        "read", "readback", "ready", "reduce", "repeat", "request", "required", "right", "rnav", "romeo",
        "roger", "route", "runway", "say", "services", "seven", "short", "sid", "sierra", "six", "speed",
        "squawk", "stand", "standard", "standby", "star", "start", "still", "take", "take-off", "takeoff",
        "tango", "taxi", "the", "their", "thousand", "three", "to", "touchdown", "tower", "turn", "two",
        "unable", "uniform", "until", "up", "vacate", "vectors", "via", "victor", "visual", "way", "welcome",
        "when", "whiskey", "wilco", "wind", "with", "xray", "yankee", "you", "you're", "your", "zero", "zulu",
        "gusting", "knot", "variable", "calm", "ndb", "vor", "localiser", "transition", "when", "able", "lower",
        "higher", "are", "were", "have", "on", "off", "around", "go", "missed", "runway", "vectors", "time",
        "monitor", "yet", "first", "station", "do", "as", "i", "need", "will", "be", "you'll", "it", "now",
        "this", "that", "approach", "face", "north", "east", "south", "west", "information", "atis", "ten",
        "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen",
        "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety", "tree", "fower", "fife",
        "traffic", "avoiding", "action", "o'clock", "same", "opposite", "direction", "crossing", "continue",
        "late", "landing", "number", "ahead", "resume", "own", "navigation", "departing", "say", "in", "sight",
        "activity", "aircraft", "all", "area", "bird", "blocking", "cancel", "cancelled", "closed", "debris",
        "delays", "disabled", "heavy", "into", "isolated", "moderate", "pilots", "reported", "reporting",
        "stations", "thunderstorms", "turbulence", "vicinity", "make", "spacing", "extended", "downwind",
        "present", "turns", "vacated",
    };
}
