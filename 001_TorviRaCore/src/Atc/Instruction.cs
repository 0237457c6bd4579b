using System;

namespace TorviRa.Core.Atc;

/// <summary>
/// The controller's instruction in machine form: what was said, and therefore which values the pilot's read-back
/// must carry.
/// </summary>
public sealed record Instruction(string Spoken,
    string? Runway = null, int? Altitude = null, int? Heading = null, int? Speed = null,
    string? Squawk = null, string? Frequency = null, int? Qnh = null,
    bool HoldShort = false, bool Takeoff = false, bool Land = false, bool LineUp = false,
    bool WilcoIsEnough = false, bool SayReadback = false)
{
    /// <summary>Whether the pilot must read values back; word-only instructions, and those where
    /// <c>"WILCO"</c> is enough, need none</summary>
    public bool NeedsReadback => !WilcoIsEnough && (SayReadback || Runway != null || Altitude != null || Heading != null || Speed != null
        || Squawk != null || Qnh != null || HoldShort || Takeoff || Land || LineUp);
}

/// <summary>The read-back outcome; for a wrong value, <c>What</c> names which one (machine form here,
/// the speech layer turns it into spoken words)</summary>
public sealed record ReadbackResult(Outcome Outcome, string What = "");

/// <summary>The controller's judgment of what the pilot read back</summary>
public static class Readback
{
    /// <summary>The pilot's own refusals and requests come first, then a wrong value (corrected on the first
    /// attempt only), then a read-back that carries none of the required values</summary>
    public static ReadbackResult Check(Instruction said, Heard heard, int attempt = 1)
    {
        // Refusals and requests win even when the read-back also carries wrong values.
        switch (heard.Intent)
        {
            case Intent.Unable:
                return new ReadbackResult(Outcome.Unable);
            case Intent.Standby:
                return new ReadbackResult(Outcome.Standby);
            case Intent.Negative:
                return new ReadbackResult(Outcome.Negative);
            case Intent.SayAgain:
                return new ReadbackResult(Outcome.SayAgain);
        }
        // Checked before the read-back requirement, so a wrong value is corrected even on an
        // instruction that needs no read-back.
        string? wrong = Conflict(said, heard);
        // A wrong value is corrected once; a later attempt is accepted
        if (wrong != null && attempt <= 1)
            return new ReadbackResult(Outcome.Correct, wrong);
        // From the second attempt on, everything is accepted, wrong or thin; a word-only
        // instruction, one asking for a read-back of no values, is accepted without values.
        if (!(said with { SayReadback = false }).NeedsReadback || attempt > 1) return new ReadbackResult(Outcome.Accepted);
        // A read-back is thin when it carries no value and no flag at all; stray digits the pilot
        // said also keep it from counting as thin.
        bool thin = heard.Runway == null && heard.Altitude == null && heard.Heading == null
            && heard.Speed == null && heard.Squawk == null && heard.Qnh == null
            && !heard.HoldShort && !heard.Takeoff && !heard.Land && !heard.LineUp && !heard.OtherDigits;
        // A thin read-back is asked for again, naming the most important value that is missing.
        return thin ? new ReadbackResult(Outcome.ReadBackPlease, Missing(said)) : new ReadbackResult(Outcome.Accepted);
    }

    /// <summary>Which value the pilot read back wrongly: <c>"runway"</c> | <c>"level"</c> |
    /// <c>"altitude"</c> | <c>"heading"</c> | <c>"speed"</c> | <c>"squawk"</c> | <c>"QNH"</c> | <c>"altimeter"</c> |
    /// <c>"frequency"</c> | <c>null</c>.
    /// Leeways: altitude 100 ft, heading 10 deg, speed 10 kt. Squawk compared whole, frequency on the first 5 chars.
    /// Order when several were wrong: runway, level/altitude, heading, speed, squawk, QNH/altimeter, frequency.</summary>
    public static string? Conflict(Instruction said, Heard heard)
    {
        if (said.Runway != null && heard.Runway != null && !SameRunway(said.Runway, heard.Runway))
            return "runway";
        // The gap is 100 ft or more: read as 5000 for 5100 is wrong, 5050 is not.
        if (said.Altitude is { } wantAlt && heard.Altitude is { } uAlt && Math.Abs(wantAlt - uAlt) >= 100)
            // Below 10,000 ft and not read as a flight level it is an altitude, otherwise a level
            return wantAlt < 10_000 && !heard.FlightLevel ? "altitude" : "level";
        // Shortest angular gap in 0..180, so headings across north compare correctly: 355 vs 005
        // gives ((350 % 360 + 540) % 360) - 180 = 170 - 180 = -10, abs 10, which counts as wrong.
        if (said.Heading is { } wantHdg && heard.Heading is { } uHdg
            && Math.Abs(((wantHdg - uHdg) % 360 + 540) % 360 - 180) >= 10)
            return "heading";
        if (said.Speed is { } wantSpd && heard.Speed is { } uSpd && Math.Abs(wantSpd - uSpd) >= 10)
            return "speed";
        if (said.Squawk != null && heard.Squawk != null && said.Squawk != heard.Squawk)
            return "squawk";
        // A QNH value over 2000 is an altimeter setting
        if (said.Qnh is { } wantQnh && heard.Qnh is { } uQnh && wantQnh != uQnh)
            return wantQnh > 2000 ? "altimeter" : "QNH";
        // Both frequencies need at least 5 characters, or the slice throws.
        if (said.Frequency != null && heard.Frequency != null && said.Frequency[..5] != heard.Frequency[..5])
            return "frequency";
        return null;
    }

    /// <summary>Runways match on their two-digit number; the side letter counts only when both sides carry one.
    /// Called only when BOTH sides carry a runway.</summary>
    private static bool SameRunway(string said, string heard)
    {
        // Both runways need at least two characters; "09" and "9" do not match.
        if (said[..2] != heard[..2]) return false;
        // A missing side letter on either side matches any letter: "27" matches "27L", but "27L"
        // does not match "27R".
        return heard.Length == 2 || said.Length == 2 || said[2] == heard[2];
    }

    /// <summary>The kind of content still missing from a thin read-back</summary>
    private static string Missing(Instruction said)
    {
        // Squawk is asked for first, then level, runway, heading, speed; with none of these set,
        // the whole clearance is asked for.
        if (said.Squawk != null) return "squawk";
        if (said.Altitude != null) return "level";
        if (said.Runway != null) return "runway";
        if (said.Heading != null) return "heading";
        return said.Speed != null ? "speed" : "clearance";
    }
}
