/*
 * Turns a flight phase into the captain's PA options and the words for each, and reads spoken text
 * back into an announcement. For and Emergency build the panel buttons from the phase. Text fills
 * the chosen announcement with the destination, the time left and, optionally, a weather phrase
 * that DescribeMetar makes from a METAR report. PaClassifier works the other way: it cleans what
 * the player said and returns the first rule whose phrase the text contains and whose phases
 * include the current one, or null.
 */
using System.Text.RegularExpressions;
using TorviRa.Core.Voice;

namespace TorviRa.Core.Cabin;

/// <summary>One button on the panel in the cabin view.</summary>
public sealed record AnnouncementButton(Announcement Kind, string Label);

/// <summary>What the captain is offered for a phase of flight.</summary>
public static class CaptainAnnouncements
{
    /// <summary>
    /// Normal buttons only. Phases with no case here, such as Takeoff, get an empty list.
    /// </summary>
    public static IReadOnlyList<AnnouncementButton> For(FlightPhase phase, CabinStep step, bool engines)
    {
        var list = new List<AnnouncementButton>();

        switch (phase)
        {
            case FlightPhase.Preflight:
            case FlightPhase.TaxiOut:
                list.Add(Button(Announcement.Welcome, "Welcome aboard"));
                list.Add(Button(Announcement.Delay, "Delay"));
                // Arming doors is offered once the cabin step has reached Boarding or later, once
                // the engines flag is set, or always in taxi-out.
                if (step >= CabinStep.Boarding || engines || phase == FlightPhase.TaxiOut)
                    list.Add(Button(Announcement.CrewDoorsArm, "Crew: arm doors"));
                if (phase == FlightPhase.TaxiOut)
                    list.Add(Button(Announcement.CrewSeatsTakeoff, "Crew: seats for take-off"));
                break;
            case FlightPhase.Climb:
                list.Add(Button(Announcement.AfterTakeoff, "After take-off"));
                list.Add(Button(Announcement.Turbulence, "Turbulence"));
                break;
            case FlightPhase.Cruise:
                list.Add(Button(Announcement.Cruise, "Cruise"));
                list.Add(Button(Announcement.Turbulence, "Turbulence"));
                list.Add(Button(Announcement.Descent, "Starting descent"));
                break;
            case FlightPhase.Descent:
                list.Add(Button(Announcement.Descent, "Starting descent"));
                list.Add(Button(Announcement.Turbulence, "Turbulence"));
                list.Add(Button(Announcement.CrewPrepareLanding, "Crew: prepare for landing"));
                break;
            case FlightPhase.Approach:
                list.Add(Button(Announcement.CrewPrepareLanding, "Crew: prepare for landing"));
                list.Add(Button(Announcement.CrewSeatsLanding, "Crew: seats for landing"));
                break;
            case FlightPhase.GoAround:
                list.Add(Button(Announcement.GoAround, "Go-around"));
                list.Add(Button(Announcement.CrewSeatsLanding, "Crew: seats for landing"));
                break;
            case FlightPhase.Landing:
            case FlightPhase.TaxiIn:
                list.Add(Button(Announcement.Arrival, "Welcome to destination"));
                break;
            case FlightPhase.Parked:
                list.Add(Button(Announcement.Arrival, "Welcome to destination"));
                list.Add(Button(Announcement.CrewDoorsManual, "Crew: doors to manual"));
                break;
        }

        return list;
    }

    public static IReadOnlyList<AnnouncementButton> Emergency(FlightPhase phase)
    {
        var list = new List<AnnouncementButton>
        {
            new(Announcement.CrewToFlightDeck, "Purser to flight deck"),
            new(Announcement.DoctorOnBoard, "Doctor on board?"),
            new(Announcement.Disruptive, "Disruptive passenger"),
        };
        // The emergency set always starts with the three cabin calls. From descent onwards it adds
        // the landing set: crew warning, passenger announcement and brace. Every earlier phase,
        // and any phase not listed, gets remain seated and evacuate instead.
        if (phase is FlightPhase.Descent or FlightPhase.Approach or FlightPhase.GoAround or FlightPhase.Landing
            or FlightPhase.TaxiIn or FlightPhase.Parked)
        {
            list.Add(new(Announcement.CrewEmergencyLanding, "Crew: emergency landing"));
            list.Add(new(Announcement.EmergencyLanding, "Emergency landing"));
            list.Add(new(Announcement.Brace, "Brace, brace"));
        }
        else
        {
            list.Add(new(Announcement.RemainSeated, "Remain seated"));
            list.Add(new(Announcement.Evacuate, "Evacuate"));
        }
        return list;
    }

    /// <summary>
    /// Relies on declaration order. Every Announcement declared at or after CrewToFlightDeck counts
    /// as an emergency, so where a new value is declared decides how it is treated.
    /// </summary>
    public static bool IsEmergency(Announcement kind) => kind >= Announcement.CrewToFlightDeck;
    /// <summary>
    /// Goes by the enum name. Any value whose name starts with "Crew", including CrewToFlightDeck
    /// and CrewEmergencyLanding, counts as addressed to the crew, so renaming a value changes the
    /// result.
    /// </summary>
    public static bool ToCrew(Announcement kind) => kind.ToString().StartsWith("Crew", StringComparison.Ordinal);

    /// <summary>The words to read out. <paramref name="weather"/> is the destination's own description.</summary>
    public static string Text(Announcement kind, CabinFlight f, int minutesLeft, string? weather)
    {
        var dest = CabinScript.Place(f.Destination);
        // Fewer than five minutes left, including zero or a negative number, is read out as five.
        var time = CabinScript.Duration(Math.Max(5, minutesLeft));
        // The leading space lets this sentence sit straight after a full stop in the texts below.
        // A null weather leaves it out entirely.
        var wx = weather is null ? "" : $" The weather in {dest} is {weather}.";

        // An Announcement with no text here yields an empty string. Arrival names the airline only
        // when the airline string is non-empty, and otherwise says "with us".
        return kind switch
        {
            Announcement.Welcome =>
                $"Good day ladies and gentlemen, this is your captain speaking. On behalf of the crew, welcome aboard " +
                $"{CabinScript.FlightSpoken(f.Flight, f.Airline)} to {dest}. Our flight time today is about {time}.{wx} " +
                "We'll be on our way shortly, so please sit back, relax, and listen carefully to the cabin crew's safety briefing.",
            Announcement.Delay =>
                "Ladies and gentlemen, this is your captain. I'm sorry for the short delay. We're just waiting on " +
                "a few final things before we can get going, and I'll keep you updated. Thank you for your patience.",
            Announcement.CrewDoorsArm => "Cabin crew, arm doors and cross-check.",
            Announcement.CrewSeatsTakeoff => "Cabin crew, seats for take-off.",
            Announcement.AfterTakeoff =>
                $"Ladies and gentlemen, this is your captain. We're climbing away nicely towards our cruising altitude, " +
                $"and we expect to be in {dest} in about {time}. I'll switch off the seat belt sign as soon as it's smooth enough.",
            Announcement.Cruise =>
                $"Good day again from the flight deck. We're now cruising, and the flight is going smoothly. We have about " +
                $"{time} to go to {dest}.{wx} Please keep your seat belt fastened while you're seated, and enjoy the rest of the flight.",
            Announcement.Turbulence =>
                "Ladies and gentlemen, this is your captain. We're expecting some turbulence for a little while, so I've " +
                "switched on the seat belt sign. Please return to your seats and fasten your seat belts. It's nothing to worry " +
                "about, and I'll switch the sign off as soon as it settles.",
            Announcement.Descent =>
                $"Ladies and gentlemen, this is your captain. We've started our descent into {dest}, and we expect to land " +
                $"in about {time}.{wx} Thank you for flying with us today.",
            Announcement.CrewPrepareLanding => "Cabin crew, prepare the cabin for landing.",
            Announcement.CrewSeatsLanding => "Cabin crew, seats for landing.",
            Announcement.GoAround =>
                "Ladies and gentlemen, this is your captain. As you may have noticed, we've made a go-around. This is a " +
                "normal procedure, and nothing to worry about. We'll be coming round for another approach and should be on the ground in about fifteen minutes.",
            Announcement.Arrival =>
                $"Ladies and gentlemen, welcome to {dest}. On behalf of the whole crew, thank you for " +
                $"flying {(f.Airline.Length > 0 ? f.Airline : "with us")} today. Please stay seated until the seat belt sign is off, and we hope to see you again soon.",
            Announcement.CrewDoorsManual => "Cabin crew, doors to manual and cross-check.",
            Announcement.CrewToFlightDeck => "Purser to the flight deck, please.",
            Announcement.CrewEmergencyLanding =>
                "Cabin crew, this is the captain. We have an emergency. Prepare the cabin for an emergency landing in about ten minutes.",
            Announcement.DoctorOnBoard =>
                "Ladies and gentlemen, this is your captain. If there's a doctor or a nurse on board, please make yourself known to " +
                "the cabin crew by pressing your call button. Thank you.",
            Announcement.Disruptive =>
                "Ladies and gentlemen, this is your captain. The cabin crew have my full support. Please follow their instructions at all " +
                "times. Behaviour that puts the safety of this flight at risk won't be tolerated, and the police will meet the aircraft if needed.",
            Announcement.EmergencyLanding =>
                "Ladies and gentlemen, this is your captain. Because of a problem with the aircraft, we'll be making an emergency landing in " +
                "about ten minutes. Please listen carefully to the cabin crew and do exactly as they say. Stay calm. We're trained for this.",
            Announcement.Brace => "Brace, brace! Heads down, stay down!",
            Announcement.Evacuate => "This is the captain. Evacuate, evacuate, evacuate!",
            Announcement.RemainSeated => "This is the captain. Remain seated, remain seated, remain seated.",
            _ => "",
        };
    }

    /// <summary>
    /// METAR weather words worth putting in a captain's announcement. Lots of kinds of visibility
    /// that nobody hears about are left out, and so are altimeter settings and wind.
    /// </summary>
    public static string? DescribeMetar(string? metar)
    {
        // Null, empty or blank input gives null, which Text treats as no weather.
        if (string.IsNullOrWhiteSpace(metar)) return null;
        var words = metar.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        string? phenomenon = null;
        foreach (var word in words)
        {
            // Intensity comes from a leading minus or plus, so "-SHRA" is light and "+SN" is
            // heavy. The sign is trimmed before the code check.
            var intensity = word.StartsWith('-') ? "light " : word.StartsWith('+') ? "heavy " : "";
            var body = word.TrimStart('-', '+');
            // Only a weather group counts: a word made of weather codes alone, so the station's
            // letters and the remarks ("KRAL", "TSNO") are not read as weather.
            if (!Regex.IsMatch(body, "^(?:VC|MI|PR|BC|DR|BL|SH|TS|FZ|DZ|RA|SN|SG|IC|PL|GR|GS|UP|BR|FG|FU|VA|DU|SA|HZ|PY|PO|SQ|FC|SS|DS)+$")) continue;
            // The first word that maps to a phrase wins. A valid group with no phrase, such as
            // "HZ" or "VCFG", yields null here and lets a later word try. Within one group,
            // thunderstorms beat snow, snow beats rain and rain beats drizzle. Only snow and rain
            // keep the intensity, so "+TSRA" is just "thunderstorms".
            phenomenon ??= body switch
            {
                _ when body.Contains("TS") => "thunderstorms",
                _ when body.Contains("SN") => intensity + "snow",
                _ when body.Contains("RA") => intensity + "rain",
                _ when body.Contains("DZ") => "drizzle",
                _ when body is "FG" or "BCFG" or "MIFG" => "fog",
                _ when body is "BR" => "mist",
                _ => null,
            };
        }

        // A weather phrase replaces the sky entirely. Otherwise the clear-sky codes are checked
        // first, then the heaviest cover present, so a report with both "SCT020" and "OVC080"
        // gives "overcast".
        var sky = phenomenon
            ?? (words.Any(w => w is "CAVOK" or "SKC" or "CLR" or "NSC") ? "clear skies"
                : words.Any(w => w.StartsWith("OVC", StringComparison.Ordinal)) ? "overcast"
                : words.Any(w => w.StartsWith("BKN", StringComparison.Ordinal)) ? "cloudy"
                : words.Any(w => w.StartsWith("SCT", StringComparison.Ordinal) || w.StartsWith("FEW", StringComparison.Ordinal)) ? "some cloud"
                : null);

        // Takes the first word shaped like temperature/dewpoint, where the dewpoint may be
        // missing. Only the temperature is used.
        var temp = words.Select(w => Regex.Match(w, @"^(M?\d{2})/(M?\d{2})?$")).FirstOrDefault(m => m.Success);
        string? temperature = null;
        if (temp != null)
        {
            var raw = temp.Groups[1].Value;
            // A leading M means minus, so "M03/M07" gives -3, read out through Numbers.Words as
            // minus that number of degrees. "M00" and "00" both give "zero degrees", and only a
            // value of exactly one takes the singular "degree".
            var value = int.Parse(raw.TrimStart('M'), System.Globalization.CultureInfo.InvariantCulture)
                        * (raw.StartsWith('M') ? -1 : 1);
            temperature = value == 0 ? "zero degrees"
                : value < 0 ? $"minus {Numbers.Words(-value)} degrees"
                : $"{Numbers.Words(value)} degree{(value == 1 ? "" : "s")}";
        }

        // When both parts exist they are joined with "and". For example, "-RA BKN012 12/08" gives
        // "light rain and" followed by the temperature phrase for 12.
        return (sky, temperature) switch
        {
            (null, null) => null,
            (null, var t) => t,
            (var s, null) => s,
            var (s, t) => $"{s} and {t}",
        };
    }

    /// <summary>
    /// Shorthand used by For, so each entry reads as a kind and a label.
    /// </summary>
    private static AnnouncementButton Button(Announcement kind, string label) => new(kind, label);
}

/// <summary>Works out what announcement the player's words amount to, however roughly they said it.</summary>
public static class PaClassifier
{
    // Order matters: more specific things come before more general ones.
    private static readonly (Announcement Kind, string[] Words, FlightPhase[]? Phases)[] Rules =
    {
        (Announcement.CrewDoorsManual, new[] { "doors to manual", "disarm", "doors manual" }, null),
        (Announcement.CrewDoorsArm, new[] { "arm doors", "doors to automatic", "doors to auto", "arm the doors", "arm slides", "doors armed" }, null),
        (Announcement.CrewSeatsTakeoff, new[] { "seats for take off", "seats for departure", "prepare for take off", "prepare for departure" }, null),
        (Announcement.CrewSeatsLanding, new[] { "seats for landing" }, null),
        (Announcement.CrewPrepareLanding, new[] { "prepare for landing", "prepare the cabin for landing", "prepare the cabin" }, null),
        (Announcement.GoAround, new[] { "go around", "missed approach", "another approach", "another go" }, null),
        (Announcement.Turbulence, new[] { "turbulence", "bumpy", "rough air", "bit of chop", "choppy", "bumps" }, null),
        (Announcement.Delay, new[] { "delay", "sorry for the wait", "waiting for", "waiting on", "held up", "apologise for the", "apologize for the" }, new[] { FlightPhase.Preflight, FlightPhase.TaxiOut }),
        (Announcement.Arrival, new[] { "welcome to", "thank you for flying", "thanks for flying", "we've arrived", "we have arrived" }, new[] { FlightPhase.Landing, FlightPhase.TaxiIn, FlightPhase.Parked }),
        (Announcement.Welcome, new[] { "welcome aboard", "welcome on board", "this is your captain", "captain speaking", "flight time" }, new[] { FlightPhase.Preflight, FlightPhase.TaxiOut }),
        (Announcement.Descent, new[] { "descent", "descend", "on our way down", "starting our approach", "land in", "landing in", "on the ground in" }, new[] { FlightPhase.Cruise, FlightPhase.Descent, FlightPhase.Approach }),
        (Announcement.AfterTakeoff, new[] { "climbing", "cruising altitude", "seat belt sign", "seatbelt sign", "on our way", "airborne", "this is your captain", "captain speaking" }, new[] { FlightPhase.Takeoff, FlightPhase.Climb }),
        (Announcement.Cruise, new[] { "cruising", "to go", "remaining", "flight time", "this is your captain", "captain speaking", "smooth", "weather in" }, new[] { FlightPhase.Cruise }),
    };

    /// <summary>
    /// Rules are tried in order, and the first one decides if its phase list is null or holds the
    /// phase and one of its phrases appears in the cleaned text. Phrases match as substrings, so
    /// order matters: "disarm the doors" contains "arm the doors", and only putting CrewDoorsManual
    /// first stops it reading as arming. Phases split shared phrases: "this is your captain" means
    /// Welcome before departure, AfterTakeoff in take-off or climb, and Cruise in cruise. In
    /// cruise, "we'll land in" reaches Descent before Cruise is tried.
    /// </summary>
    public static Announcement? Classify(string heard, FlightPhase phase)
    {
        var text = Clean(heard);
        // Cleaned text under four characters, including empty input, gives null.
        if (text.Length < 4) return null;

        foreach (var (kind, words, allowed) in Rules)
        {
            if (allowed != null && !allowed.Contains(phase)) continue;
            // Rule phrases go through the same Clean, so "we've arrived" becomes "weve arrived" on
            // both sides and still matches.
            if (words.Any(w => text.Contains(Clean(w), StringComparison.Ordinal))) return kind;
        }
        return null;
    }

    /// <summary>Lower-cases, turns "too"/"two" into "to" and "four"/"fore" into "for", and flattens the punctuation.</summary>
    public static string Clean(string text)
    {
        // Hyphenated and joined spellings are made the same before punctuation is stripped.
        // Straight apostrophes are deleted rather than turned into spaces, so "We've" becomes
        // "weve".
        var clean = text.ToLowerInvariant().Replace("take-off", "take off").Replace("takeoff", "take off")
            .Replace("go-around", "go around").Replace("'", "");
        // Anything other than lower-case letters, digits and spaces becomes a space, including
        // curly apostrophes and accented letters.
        clean = Regex.Replace(clean, "[^a-z0-9 ]+", " ");
        // Whole words only, so "doors two manual" becomes "doors to manual" while "twofold" is
        // left alone.
        clean = Regex.Replace(clean, @"\b(too|two)\b", "to");
        clean = Regex.Replace(clean, @"\b(four|fore)\b", "for");
        // Runs of spaces left by the earlier steps collapse to one and the ends are trimmed, so
        // "Seats, four take-off!" ends as "seats for take off".
        return Regex.Replace(clean, @"\s+", " ").Trim();
    }
}
