/*
 * Holds, for each happening area, the flight phases in which its hint, occurrence and
 * consequential stage are played, and builds the pair of spoken lines for any area and stage. The
 * keys of Moments are the same area strings that Lines switches on. The stage names Lines accepts
 * ("hint", "occurrence", "matters") match the tuple fields of Moments, whose values are phase
 * names such as "climb" or "cruise2". So a caller can look up when a stage happens in Moments,
 * then fetch its text from Lines. The ground area has no matters phase in Moments and no "matters"
 * case in Lines, so that stage yields no quirky line and an empty captain's line.
 */
namespace TorviRa.Core.Events;

/// <summary>All the lines for all the happenings: the things that can go wrong on a flight. Each happening has a hint,
/// an occurrence and, for most, a stage where it matters.</summary>
public static class HappeningScript
{
    /// <summary>The area recipes: the flight phase of the hint, then of the occurrence, then of the stage where it
    /// matters (null where an area has none).</summary>
    public static readonly Dictionary<string, (string Hint, string Occurrence, string Matters)> Moments = new()
    {
        ["wildlife"]  = ("preflight", "departure", "departure"),
        ["weather"]   = ("climb", "cruise", "cruise2"),
        ["airport"]   = ("descent", "approach", "approach"),
        ["ground"]    = ("preflight", "pushback", null),
        ["medical"]   = ("climb", "cruise", "cruise2"),
        ["behaviour"] = ("climb", "cruise", "cruise2"),
        ["smoke"]     = ("cruise", "cruise2", "cruise2"),
        ["systems"]   = ("climb", "cruise", "cruise2"),
        ["radio"]     = ("cruise", "cruise2", "descent"),
    };

    /// <summary>The two lines for one happening stage: the crew's quirky line, which may be null, and the captain's
    /// line. An unknown area or stage gives no quirky line and an empty captain's line.</summary>
    public static (string Quirky, string Captain) Lines(string area, string stage, string seat)
    {
        // Takes the first run of digits anywhere in the seat string, from the original seat before
        // any fallback is applied. For example, "14C" gives "14" and "C14" also gives "14". An
        // empty seat or one with no digits gives an empty Value, because a failed Match returns an
        // empty string rather than null.
        var row = System.Text.RegularExpressions.Regex.Match(seat, @"\d+").Value;
        // Only the smoke hint uses this text. For example, seat "14C" gives "around row 14", while
        // an empty seat or one with no digits gives "in the cabin", so the sentence stays
        // grammatical.
        var where = row.Length > 0 ? $"around row {row}" : "in the cabin";
        // An empty seat becomes "the cabin" so that the medical, behaviour and smoke texts still
        // read as sentences. For example, with an empty seat the medical hint ends with "the
        // passenger in the cabin isn't feeling well". Because the row was already taken from the
        // original value, this substitution never affects the row text.
        seat = seat.Length > 0 ? seat : "the cabin";
        // The outer switch picks the area and the inner switch picks the stage. Every unmatched
        // area or stage falls through to (null, ""), so callers must treat an empty captain's line
        // as "nothing to say" rather than as an error. A null quirky line means only the captain's
        // line is given, with no crew call. For example, Lines("weather", "matters", "") returns a
        // null quirky line and the generator-failure message. Lines("ground", "matters", "")
        // returns (null, ""), since ground has no consequential stage.
        return area switch
        {
            "wildlife" => stage switch
            {
                "hint" => (null, "Bird activity has been reported around the airport."),
                "occurrence" => ("Captain, that bang a moment ago sounded like a bird hitting the nose. Everything seems fine back here.",
                                 "Bird strike: a loud thud on the nose. No damage indicated."),
                "matters" => ("Captain, since that bang there's a heavy vibration and a burning smell on the left side.",
                      "Bird strike: the left engine took the bird and has failed. Secure it, declare an emergency, and return or divert."),
                _ => (null, ""),
            },
            "weather" => stage switch
            {
                "hint" => (null, "Pilots ahead are reporting turbulence and thunderstorms along your route."),
                "occurrence" => ("Captain, a few passengers saw a flash on the wing. Everyone's fine, just a bit shaken.",
                                 "Lightning strike: a bright flash and a bang. No damage indicated."),
                "matters" => (null, "After the lightning strike, the number one generator has tripped off and won't reset. You're on the remaining generator. Consider landing at the nearest suitable airport."),
                _ => (null, ""),
            },
            "airport" => stage switch
            {
                "hint" => (null, "Your destination is busy: expect delays and possibly holding."),
                "occurrence" => (null, "Tower has had a report of debris on the runway. Be ready to go around."),
                "matters" => (null, "Your destination has closed: a disabled aircraft is blocking the runway. Divert to your alternate from the Flight page."),
                _ => (null, ""),
            },
            "ground" => stage switch
            {
                "hint" => ("Captain, catering is running about ten minutes late, sorry about that.", "Catering is running late."),
                "occurrence" => (null, "The tug driver reports a short delay: the pushback will be a few minutes late. Delays from this are excused."),
                _ => (null, ""),
            },
            "medical" => stage switch
            {
                "hint" => ("Captain, the passenger in " + seat + " isn't feeling well. We're looking after them.",
                           "A passenger in " + seat + " is feeling unwell."),
                "occurrence" => ("Captain, " + seat + " has got worse. A doctor on board is helping and we've given oxygen. They're stable for now.",
                                 "The passenger in " + seat + " is being helped by a doctor on board, and is stable."),
                "matters" => ("Captain, the doctor says " + seat + " needs a hospital as soon as possible. We'd advise diverting.",
                      "Medical emergency: the passenger in " + seat + " needs a hospital. Consider declaring PAN or MAYDAY and diverting."),
                _ => (null, ""),
            },
            "behaviour" => stage switch
            {
                "hint" => ("Captain, the passenger in " + seat + " has had a bit too much to drink. We're keeping an eye on them.",
                           "A passenger in " + seat + " has been drinking heavily."),
                "occurrence" => ("Captain, " + seat + " has been shouting at other passengers. We've calmed them down, but a word over the PA might help.",
                                 "The passenger in " + seat + " has been disruptive. The crew have calmed them down."),
                "matters" => ("Captain, " + seat + " has turned violent. We've had to restrain them. Can you ask for the police to meet us?",
                      "A passenger in " + seat + " has been restrained. Ask ATC for the police to meet the aircraft, or divert."),
                _ => (null, ""),
            },
            "smoke" => stage switch
            {
                "hint" => ("Captain, there's a slight burning smell " + where + ". We're checking it now.",
                           "The crew report a burning smell " + where + "."),
                "occurrence" => ("Captain, it was a phone battery overheating in " + seat + ". It's in a containment bag and cooling down.",
                                 "An overheating phone battery has been dealt with by the crew."),
                "matters" => ("Captain, there's smoke coming from an overhead locker and it won't clear. We need to land as soon as possible.",
                      "Smoke in the cabin that won't clear. Declare MAYDAY and land at the nearest suitable airport."),
                _ => (null, ""),
            },
            "systems" => stage switch
            {
                "hint" => (null, "A caution light came on briefly, then cleared."),
                "occurrence" => (null, "The number two hydraulic pump has failed. The system still has pressure from its other pump."),
                "matters" => (null, "Engine failure: the number two engine has flamed out and won't relight. Declare an emergency and divert to the nearest suitable airport."),
                _ => (null, ""),
            },
            "radio" => stage switch
            {
                "hint" => (null, "ATC transmissions are getting crackly."),
                "occurrence" => (null, "You've lost contact with ATC for a moment."),
                "matters" => (null, "Radio failure: you can't hear ATC. Squawk 7600 and follow the lost communications procedure. Contact may come back in a few minutes."),
                _ => (null, ""),
            },
            _ => (null, ""),
        };
    }
}
