using System;
using System.Collections.Generic;
using System.Globalization;
using TorviRa.Core.Cabin;

namespace TorviRa.Core.Atc;

/// <summary>The copilot: what it does on its own at the radio as the flight goes on. It speaks like any other ATC voice and it is the only one that may touch the simulator: the pilot's mic never reaches it.</summary>
public static class FirstOfficer
{
    // It answers after a moment, the way someone does rather than the way a program does.
    private const int AnswerDelay = 2;

    // Why the copilot can't take the controls now, or null when it can: the button and the command ask the same question.
    public static string? CannotTakeControl(AtcController atc, SimSample? s, FlightPhase phase, bool checkRide, bool autopilotKnownOff, bool sharedCockpit = false)
    {
        if (checkRide) return "Not on a check ride: the examiner wants to see you fly it.";
        // On a shared cockpit flight you have a co-pilot (your first officer): handing the controls to the copilot would double everything it does.
        if (sharedCockpit) return "Not on a shared cockpit flight: your co-pilot is your first officer.";
        if (atc is null) return "The first officer needs ATC to be on.";
        // Below 10,000 ft in the climb, or in any phase other than cruise, the copilot won't take
        // over.
        if (s is null || s.OnGround || (phase != FlightPhase.Cruise && !(phase == FlightPhase.Climb && s.AltFt >= 10000)))
            return "Only in the air, once you're climbing through 10,000 ft or in the cruise.";
        if (atc.State.Emergency) return "Not during an emergency.";
        // Any sign the descent has begun counts, whichever of these the controller state shows
        // first.
        bool descending = atc.State.DescentGiven || atc.State.Step != AtcStep.Airborne
            || atc.State.Station >= Station.Approach;
        if (descending) return "Not once the descent has started.";
        // It flies through the autopilot: without it nothing moves.
        if (autopilotKnownOff) return "Engage the autopilot first.";
        return null;
    }

    /// <summary>
    /// Runs once per tick and returns what the copilot says and sends to the simulator, in order;
    /// the state changes in FoState carry the timers from one tick to the next.
    /// </summary>
    public static List<FoAction> Tick(AtcController atc, SimSample? s, FlightPhase phase, FoHelp help, long now, bool busy, bool rough,
        bool ownStepClimbs, bool autopilotKnownOff)
    {
        var list = new List<FoAction>();
        var st = atc.State;
        var fo = st.Fo;
        bool control = fo.Control;
        bool radios = help == FoHelp.Radios || control;
        // With no help and no control, nothing is tuned, answered or flown.
        if (help == FoHelp.Off && !control)
        {
            // Nothing assisted: but remembered as if it were, so switching the radios back on doesn't read as the pilot having tuned.
            fo.SeenFrequency = st.Frequency;
            fo.TuningTo = null;
            return list;
        }
        // Control is dropped before anything else runs, so nothing below is flown or set on the
        // controls in the same tick.
        if (control && (autopilotKnownOff || st.Emergency))
        {
            fo.Control = false;
            string why = autopilotKnownOff ? "Captain! The autopilot's disconnected. You have control." : "Captain, we have an emergency. You have control.";
            list.Add(new FoAction(null, null, null, why, Alert: true));
            control = false;
            // Handing back leaves the radios only if the pilot asked for radio help.
            radios = help == FoHelp.Radios;
        }
        Tune(atc, help, radios, now, list);
        if (radios && !busy) Answer(atc, now, control, ownStepClimbs, s, list);
        if (control) Fly(atc, s, phase, now, busy, rough, list);
        else if (fo.HoldLeg >= 0) fo.HoldLeg = -1;
        return list;
    }

    // The copilot tunes the frequencies ATC hands out when it has the radios or the controls; after two failed tries it asks the pilot.
    private static void Tune(AtcController atc, FoHelp help, bool radios, long now, List<FoAction> list)
    {
        var st = atc.State;
        var fo = st.Fo;
        string? freq = st.Frequency;
        // Parked without the radios, the tuned frequency is just noted, so leaving the stand isn't
        // taken for a new frequency.
        if (!radios && st.Step == AtcStep.NeedClearance) { fo.SeenFrequency = freq; return; }
        // A new frequency is taken up only once nothing is pending, so the instruction that hands
        // it out is answered first.
        if (freq != null && freq != fo.SeenFrequency && st.Pending is null)
        {
            fo.SeenFrequency = freq;
            // Set six back so the six-unit wait below lets the first try through on this tick.
            if (!atc.Tuned()) { fo.TuningTo = freq; fo.TuneTries = 0; fo.TuneAt = now - 6; }
        }
        string? want = fo.TuningTo;
        if (want is null) return;
        // Dropped once tuned, or once ATC has moved on to another frequency.
        if (atc.Tuned() || want != st.Frequency) { fo.TuningTo = null; return; }
        if (now - fo.TuneAt < 6) return;
        if (fo.TuneTries >= 2)
        {
            fo.TuningTo = null;
            list.Add(new FoAction(null, null, null, $"I couldn't set {want} on the radio. Can you tune it, please?"));
            return;
        }
        fo.TuneTries++;
        fo.TuneAt = now;
        // The frequency string is in MHz with a dot, whatever the machine's culture: "121.5"
        // becomes 121500 kHz.
        int khz = (int)Math.Round(double.Parse(want, CultureInfo.InvariantCulture) * 1000);
        list.Add(new FoAction(null, null, $"com1 {khz.ToString(CultureInfo.InvariantCulture)}"));
    }

    // Answers ATC: a readback or a wilco, and with the controls it sets what was given; on a new frequency it checks in.
    private static void Answer(AtcController atc, long now, bool control, bool ownStepClimbs, SimSample? s, List<FoAction> list)
    {
        var st = atc.State;
        var fo = st.Fo;
        if (st.Pending is Instruction ask)
        {
            // A newly heard instruction only starts the delay; the answer comes on a later tick.
            if (fo.PendingText != ask.Spoken) { fo.PendingText = ask.Spoken; fo.AnswerAt = now + AnswerDelay; return; }
            // While tuning, answers wait unless the instruction itself carries a frequency.
            if (now < fo.AnswerAt || fo.TuningTo is not null && ask.Frequency is null) return;
            // Pushed 20 ahead so the same pending instruction isn't answered on every tick.
            fo.AnswerAt = now + 20;
            // "Wilco" by default, and the readback when the controller asks for one.
            string answer = ask.NeedsReadback ? Cap(atc.ReadbackOf(ask)) + ", " + atc.Callsign + "." : "Wilco, " + atc.Callsign + ".";
            list.Add(new FoAction(atc.ReadbackHeard(), answer));
            if (!control) return;
            // A step climb only happens of its own accord, going up.
            bool stepClimb = ownStepClimbs && fo.StepAsked && ask.Altitude is int a && a > (int)s!.AltFt;
            fo.StepAsked = false;
            if (ask.Altitude is int alt)
            {
                if (!stepClimb)
                {
                    list.Add(new FoAction(null, null, $"alt {alt.ToString(CultureInfo.InvariantCulture)}"));
                    // A change of more than 300 ft is flown in flight level change; a smaller one
                    // just by the altitude setting.
                    if (Math.Abs(alt - s!.AltFt) > 300) list.Add(new FoAction(null, null, "flch"));
                }
            }
            if (ask.Heading is int hd)
            {
                list.Add(new FoAction(null, null, $"hdg {hd.ToString(CultureInfo.InvariantCulture)}"));
                list.Add(new FoAction(null, null, "hdgsel"));
            }
            if (ask.Speed is int spd)
                list.Add(new FoAction(null, null, $"spd {spd.ToString(CultureInfo.InvariantCulture)}"));
            return;
        }
        fo.PendingText = "";
        if (atc.NeedsCheckIn && fo.TuningTo is null && atc.Tuned())
        {
            // The check-in comes two after the frequency is set, then again every 20 until the
            // station no longer needs one.
            fo.CheckInAt ??= now + 2;
            if (now >= fo.CheckInAt)
            {
                fo.CheckInAt = now + 20;
                string checkIn = s!.OnGround ? "with you, runway vacated" : atc.CheckInWords();
                list.Add(new FoAction(new Heard(Intent.CheckIn), $"{atc.StationName(st.Station)}, {atc.Callsign}, {checkIn}."));
            }
            return;
        }
        fo.CheckInAt = null;
    }

    // With the controls: the seatbelt sign, the top of descent calls, the descent PA, the step climbs through Centre and a hold with Approach.
    private static void Fly(AtcController atc, SimSample? s, FlightPhase phase, long now, bool busy, bool rough, List<FoAction> list)
    {
        var st = atc.State;
        var fo = st.Fo;
        // In rough air the copilot puts the belts on and makes the PA, at most every half hour; they come off after ten smooth minutes in the cruise.
        if (rough)
        {
            fo.SmoothSince = null;
            // A null sign reading is unknown, so the belts are put on then only if the copilot
            // hasn't already done so.
            if (s!.Seatbelts == false || (!fo.BeltsOn && s.Seatbelts is null))
            {
                fo.BeltsOn = true;
                list.Add(new FoAction(null, null, "belts 1"));
                if (fo.RoughPaAt is not long pa || now - pa > 1800)
                {
                    fo.RoughPaAt = now;
                    list.Add(new FoAction(null, null, null, null, false, Announcement.Turbulence));
                }
            }
        }
        else if (fo.BeltsOn)
        {
            fo.SmoothSince ??= now;
            // With 600 seconds of smooth air, belts come off only in the cruise; out of it they
            // stay on.
            if (now - fo.SmoothSince >= 600 && phase == FlightPhase.Cruise) { fo.BeltsOn = false; fo.SmoothSince = null; list.Add(new FoAction(null, null, "belts 0")); }
        }
        double? tod = atc.MinutesToDescent(s);
        if (tod is double t)
        {
            // Levels only go up, so each call is made once: 12 minutes gives 1, then 4 minutes
            // gives 2.
            int level = t <= 5 ? 2 : t <= 20 ? 1 : 0;
            if (level > fo.TodCalls)
            {
                fo.TodCalls = level;
                fo.TodCalledAt = now;
                string window = level == 2 ? "five" : Voice.Numbers.Words((long)Math.Round(t));
                list.Add(new FoAction(null, null, null, $"Captain, we're about {window} minutes from the top of descent. Can you come back to the flight deck?", Alert: true));
            }
        }
        // No prediction: once the descent is given, one call.
        else if (st.DescentGiven && fo.TodCalls < 3)
        {
            fo.TodCalls = 3;
            fo.TodCalledAt = now;
            list.Add(new FoAction(null, null, null, "Captain, we've been cleared to descend and I've started down. The approach and landing are yours: please come back.", Alert: true));
        }
        // If the pilot doesn't come: every five minutes, one more call.
        if (fo.TodCalls >= 2 && fo.TodCalledAt is long at && now - at >= 300)
        {
            fo.TodCalledAt = now;
            list.Add(new FoAction(null, null, null, "Captain, you're needed on the flight deck for the approach.", Alert: true));
        }
        // The PA the start of the descent brings: the one thing about it the pilot has no buttons for.
        if (st.DescentGiven && !fo.DescentPa && st.Pending is null && !s!.OnGround && s.VerticalFpm < -500)
        {
            fo.DescentPa = true;
            list.Add(new FoAction(null, null, null, null, false, Announcement.Descent));
        }
        // Requests wait until the frequency is quiet, checked in and tuned.
        if (busy || st.Pending is not null || !st.CheckedIn || !atc.Tuned()) return;
        var steps = atc.Setup.Steps ?? new List<PlanStep>();
        // The climb through Centre: it asks for each step as it's reached rather than asking once and missing some.
        if (st.Station == Station.Centre && !st.DescentGiven && fo.StepNext < steps.Count)
        {
            var step = steps[fo.StepNext];
            double dist = Geo.Distance(s!.Lat, s.Lon, step.Lat, step.Lon);
            // Asked within 10 of the step, and only if it is above what is already cleared.
            if (dist < 10 && step.Ft > st.ClearedAltitude)
            {
                fo.StepNext++;
                fo.StepAsked = true;
                string words = AtcWords.Altitude(step.Ft, atc.TransitionFt);
                bool fl = step.Ft >= atc.TransitionFt;
                list.Add(new FoAction(new Heard(Intent.RequestHigher, Altitude: step.Ft, FlightLevel: fl),
                    $"{atc.StationName(st.Station)}, {atc.Callsign}, request {words}."));
                return;
            }
            else if (dist < 10 || (fo.StepNext + 1 < steps.Count && Geo.Distance(s.Lat, s.Lon, steps[fo.StepNext + 1].Lat, steps[fo.StepNext + 1].Lon) < dist)) fo.StepNext++;
        }
        if (st.Station == Station.Approach && !st.Holding && !fo.HoldAsked)
        {
            fo.HoldAsked = true;
            list.Add(new FoAction(new Heard(Intent.RequestHolding),
                $"{atc.StationName(st.Station)}, {atc.Callsign}, request holding at present position."));
        }
        else if (st.Holding) Hold(fo, s!, now, list);
    }

    // A racetrack built on the heading the plane had when the hold began: legs of 30 and 60 seconds, turning the same way round.
    private static void Hold(FoState fo, SimSample s, long now, List<FoAction> list)
    {
        if (fo.HoldLeg < 0)
        {
            fo.HoldInbound = (int)Math.Round(s.Heading);
            // Starting on the last leg means the first turn, to inbound minus 90, comes straight
            // away.
            fo.HoldLeg = 3; // the first turn comes at once.
            fo.HoldLegAt = 0;
        }
        int hold = HoldLegs[fo.HoldLeg].leg;
        if (fo.HoldLegAt != 0 && now - fo.HoldLegAt < hold) return;
        fo.HoldLeg = (fo.HoldLeg + 1) % HoldLegs.Length;
        fo.HoldLegAt = now;
        // Kept in 0 to 359 even for negative offsets: inbound 45 and offset -90 give 315.
        int hdg = ((fo.HoldInbound + HoldLegs[fo.HoldLeg].off) % 360 + 360) % 360;
        // Heading north is sent as 360, not 0.
        list.Add(new FoAction(null, null, $"hdg {(hdg == 0 ? 360 : hdg).ToString(CultureInfo.InvariantCulture)}"));
        list.Add(new FoAction(null, null, "hdgsel"));
    }

    // Gives the controls back to the pilot, out loud.
    public static List<FoAction> HandBack(AtcController atc, FoHelp help)
    {
        var st = atc.State;
        var fo = st.Fo;
        var list = new List<FoAction>();
        if (!fo.Control) return list;
        fo.Control = false;
        // The hold is restarted from the heading the aircraft has when control is taken again.
        fo.HoldLeg = -1;
        string held = st.Holding ? $" We're holding with {atc.StationName(st.Station)} at {AtcWords.Altitude(st.ClearedAltitude, atc.TransitionFt)}." : "";
        list.Add(new FoAction(null, null, null, $"You have control.{held}"));
        // Still holding: going off it at the wrong moment leaves the pilot alone in it: offer to ask to continue.
        if (st.Holding)
        {
            if (help == FoHelp.Radios) list.Add(new FoAction(new Heard(Intent.ReadyToContinue), $"{atc.StationName(st.Station)}, {atc.Callsign}, ready to continue."));
            else list.Add(new FoAction(null, null, null, "Tell ATC you're ready to continue when you are."));
        }
        return list;
    }

    public static FoAction TakeOver(AtcController atc)
    {
        var fo = atc.State.Fo;
        fo.Control = true;
        // The calls start over each time control is taken.
        fo.TodCalls = 0;
        fo.TodCalledAt = null;
        // A hold already running isn't asked for again.
        fo.HoldAsked = atc.State.Holding;
        // Belts the pilot set are left to the pilot.
        fo.BeltsOn = false;
        return new FoAction(null, null, null, "I have control. I'll call you before the top of descent.");
    }

    // The racetrack: the offset from the inbound heading and the seconds flown on each leg.
    private static readonly (int off, int leg)[] HoldLegs = [(-90, 30), (-180, 60), (-270, 30), (0, 60)];

    // The readback starts a sentence: its first letter is a capital.
    private static string Cap(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}
