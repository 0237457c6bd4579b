/*
 * Runs a simulated air-traffic-control service for a single flight. Pilot turns each recognised
 * pilot call into controller replies, and Tick moves the conversation on as simulator samples
 * arrive; both return AtcCall lists for the caller to speak or act on. All progress lives in the
 * shared AtcState: step, station, assigned frequency, the instruction waiting on a readback
 * (Pending) and what follows it (After). Expect, Answer and Next form the loop that passes the
 * flight from station to station. Once airborne, Tick runs Monitor and Follow every tick. Separate
 * (with Sequence on approach) and the station's routine calls run only when the pilot is free and
 * checked in.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TorviRa.Core.Cabin;

namespace TorviRa.Core.Atc;

/// <summary>
/// The controllers taking part in one flight: delivery, ground and tower at the origin, then whichever of departure, centre,
/// approach, tower and ground apply at the destination. Works out what each station would say from the state of the flight,
/// decides what the pilot said, and keeps the whole thing in <see cref="AtcState"/>. Stations only answer on the frequency
/// they are on and stay silent otherwise, because the silence is exactly what makes a pilot check what they are tuned to.
///
/// When the simulator has the airports' procedures, the controller follows the SID and then the STAR fix by fix, checking
/// the restrictions at each and taking the STAR's levels for the descent; without them it gives its own climb and descent.
/// </summary>
public sealed class AtcController
{
    /// <summary>Miles to keep behind the arrival ahead while far out, and once close in.</summary>
    private const double SpacingFar = 8;
    /// <summary>
    /// Used inside 20 nm of the arrival airport, while SpacingFar applies beyond that, in both
    /// Sequence and TooClose.
    /// </summary>
    private const double SpacingNear = 6;

    /// <summary>
    /// Time of the last background AI exchange. Background compares it with now to keep exchanges
    /// forty seconds apart, and its starting value of zero lets the first one come at once.
    /// </summary>
    private long _aiLast;

    /// <summary>
    /// Everything the conversation depends on. It comes from the caller when a flight is resumed,
    /// or is created fresh in the constructor.
    /// </summary>
    public AtcState State { get; }

    public AtcSetup Setup => _setup;
    private readonly AtcSetup _setup;

    /// <summary>
    /// The two airports out of the simulator's own data, when it has them: their frequencies, taxiways and procedures.
    /// </summary>
    public SimAirport? SimFrom { get; set; }
    public SimAirport? SimTo { get; set; }

    /// <summary>
    /// The airport the flight is heading for now: the divert airport once Divert has set one,
    /// otherwise the planned destination. Arrival-side names, distances and the arrival runway are
    /// all taken from it.
    /// </summary>
    public AirportInfo Arrival => State.DivertTo ?? _setup.To;

    /// <summary>
    /// METAR for the current arrival: the planned destination's, or the one stored by Divert while
    /// diverting.
    /// </summary>
    private string ArrivalMetar => State.DivertTo == null ? _setup.ToMetar : State.DivertMetar;
    /// <summary>
    /// Simulator data for the arrival. It is SimTo normally; while diverting it is SimFrom when the
    /// divert airport is the origin, and null for any other alternate.
    /// </summary>
    private SimAirport? SimArrival => State.DivertTo == null ? SimTo : SimFrom is { } a && State.DivertTo.Ident == _setup.From.Ident ? a : null;

    /// <summary>
    /// The STAR of the flight. A divert runs its own short procedure out of the alternate's run, so it cannot
    /// reuse one drawn for the destination.
    /// </summary>
    private SimAirport? SimStar => State.DivertTo == null ? SimTo : null;

    public string Callsign { get; }
    public string Digits { get; }
    /// <summary>
    /// Phraseology switch for the FAA wording (Clearance, Center, climb and maintain, hold short).
    /// It depends only on the origin's country, so it stays the same for the whole flight.
    /// </summary>
    public bool Faa => _setup.From.Country == "US";

    /// <summary>
    /// Traffic list set through the Traffic setter, merged with SimTraffic when Traffic is read.
    /// </summary>
    private List<TrafficInfo> _feed = new();

    /// <summary>The simulator's own AI traffic.</summary>
    public List<TrafficInfo> SimTraffic { get; set; } = new();

    /// <summary>
    /// Keys of the form flightId:kind for background exchanges already spoken, so each AI aircraft
    /// gets each kind of exchange once for the life of this controller.
    /// </summary>
    private readonly HashSet<string> _aiSaid = new();

    public AtcController(AtcSetup setup, AtcState? state = null)
    {
        _setup = setup;
        // With a radio name and a flight containing digits, the callsign is the radio name plus
        // the spoken characters left after the leading letters. For example, flight AB123 with
        // radio name R gives "R " and the spoken 123. Otherwise the whole flight is read by
        // AtcWords.Callsign.
        Callsign = setup.RadioName.Length > 0 && setup.Flight.Any(char.IsDigit)
            ? setup.RadioName + " " + AtcWords.Digits(new string(setup.Flight.SkipWhile(char.IsLetter).ToArray()))
            : AtcWords.Callsign(setup.Flight);
        // Every digit in the flight wherever it sits, e.g. AB12C3 gives 123.
        Digits = new string(setup.Flight.Where(char.IsDigit).ToArray());
        State = state ?? new AtcState();
        // A state that already has a squawk keeps its squawk, runway and initial altitude. Only an
        // empty squawk triggers the draw below.
        if (State.Squawk.Length == 0)
        {
            State.Squawk = MakeSquawk(setup.Flight);
            // Runway in use from the origin METAR's wind and the minimum runway length. It is
            // empty when Runways.InUse finds none, and later code checks Length before reading it
            // out.
            State.Runway = Runways.InUse(setup.From, Runways.WindOf(setup.FromMetar), setup.MinRunwayFt)?.Name ?? "";
            State.InitialAltitude = InitialAltitude(setup.From);
        }
    }

    /// <summary>The station's callsign as read out by its controller.</summary>
    public string StationName(Station station)
    {
        var dep = AtcWords.Place(_setup.From.Name);
        var arr = AtcWords.Place(Arrival.Name);
        return station switch
        {
            Station.Delivery => Faa ? dep + " Clearance" : dep + " Delivery",
            Station.Ground => dep + " Ground",
            Station.Tower => dep + " Tower",
            Station.Departure => dep + " Departure",
            Station.Centre => Faa ? "Center" : "Control",
            Station.Approach => arr + " Approach",
            Station.ArrivalTower => arr + " Tower",
            Station.ArrivalGround => arr + " Ground",
            _ => ""
        };
    }

    /// <summary>The transition level where the stations say flight levels instead of altitudes.</summary>
    public int TransitionFt => Transition.For(_setup.From.Ident, _setup.From.Country);

    /// <summary>The squawk a flight is assigned, deterministic for the flight and the day.</summary>
    public static string MakeSquawk(string flight)
    {
        // The seed joins the flight with the UTC date, so the same flight draws the same sequence
        // of codes on the same day and a different one on another day.
        var rng = new Random(CabinPeople.Seed(flight + DateTime.UtcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture)));
        string code;
        // Each of the four digits is drawn from 0 to 7, since rng.Next(0, 8) excludes 8. The loop
        // draws again while the code is one of the listed ones or starts with 0, so the result
        // lies between 1000 and 7777.
        do code = string.Concat(Enumerable.Range(0, 4).Select(_ => rng.Next(0, 8).ToString(CultureInfo.InvariantCulture)));
        while (code is "7500" or "7600" or "7700" or "7000" or "2000" or "0000" or "1200" || code[0] == '0');
        return code;
    }

    /// <summary>The altitude to leave the ground on: roughly four thousand feet above the field, on a thousand.</summary>
    private static int InitialAltitude(AirportInfo from) => Math.Max(5000, (from.ElevationFt + 4000 + 999) / 1000 * 1000);

    /// <summary>The SID named in the flight's route, or null when the filing carries none.</summary>
    public string? Sid
    {
        get
        {
            // Only the first route token is tested. It must be two to six capitals, one digit and
            // an optional letter, such as ABCDE1F; a route starting with any other token gives
            // null.
            var first = _setup.Route.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            return Regex.IsMatch(first, @"^[A-Z]{2,6}\d[A-Z]?$") ? first : null;
        }
    }

    /// <summary>Reacts to the pilot. Returns what the controller says back.</summary>
    public List<AtcCall> Pilot(Heard heard, long now)
    {
        var said = new List<AtcCall>();
        // Cleared before the hearing check, so a call the station does not hear leaves no
        // phraseology for the caller to show.
        LastPilotCall = null;
        if (!Hears(heard)) return said;
        // An acknowledgement arriving just after the controller has taken its answer is the same answer again.
        var answered = State.Pending == null && State.AnsweredAt > 0 && now - State.AnsweredAt < 15
            && (heard.Intent is Intent.Roger or Intent.Wilco
                || heard.Intent == Intent.Readback && (State.CheckedIn || State.Step < AtcStep.Airborne));
        // Example: a readback accepted at now 100 sets AnsweredAt to 100. A Wilco at 110 is
        // dropped here without touching LastHeardAt, while the same Wilco at 116 goes on to the
        // switch below and is ignored there.
        if (answered) return said;

        // Built from the pending instruction before anything below changes it, so the readback
        // shown is of the instruction that was actually given.
        LastPilotCall = PilotCall(heard, State.Pending);
        // Handover copies LastHeardAt into HandedAt, so the hand-off prompts in Airborne count
        // from the pilot's accepted readback.
        State.LastHeardAt = now;
        // A radio check is answered by the current station and leaves any pending instruction in
        // place.
        if (heard.Intent == Intent.RadioCheck)
        {
            said.Add(Say(Callsign + ", " + StationName(State.Station) + ", read you five."));
            return said;
        }
        if (State.Pending != null && heard.Intent is Intent.Mayday or Intent.Pan or Intent.RequestReturn or Intent.RequestHolding
                or Intent.ReadyToContinue or Intent.ContinueToDestination or Intent.RequestDiversion or Intent.RequestNearest or Intent.RequestOptions
            && State.Step >= AtcStep.Airborne)
        {
            // An emergency, or a request to deal with one, comes before whatever was waiting on a readback.
            State.Pending = null;
            // Attempt goes back to 1, so the next instruction's readback is counted from its first
            // try.
            State.Attempt = 1;
        }
        var pending = State.Pending;
        if (pending != null)
        {
            // While an instruction waits, any call is graded as its answer, whatever its intent.
            // Only the emergency intents above get through to the switch instead.
            Answer(pending, heard, now, said);
        }
        else
        {
            // A standby left over from an earlier instruction is forgotten.
            State.StandbySince = null;

            // Nothing is waiting on an answer, so the call is a request, a check-in or an emergency.
            switch (heard.Intent)
            {
                // Before clearance, a check-in, an unclear call or a readback that carried the
                // callsign counts as a clearance request. The when-guard belongs to this label
                // only, and the label shares the RequestClearance body.
                case Intent.CheckIn or Intent.Unknown or Intent.Readback when State.Step == AtcStep.NeedClearance && heard.Callsign:
                case Intent.RequestClearance:
                    if (State.Step == AtcStep.NeedClearance) GiveClearance(said);
                    else said.Add(Say(Callsign + ", you're already cleared. " + Repeat()));
                    break;
                // Airborne and not yet checked in: an explicit check-in, or an unclear call,
                // readback or roger that carried the callsign, counts as the check-in. Once
                // CheckedIn is set, later unclear calls and readbacks reach the default "say
                // again".
                case Intent.CheckIn when State.Step >= AtcStep.Airborne:
                case Intent.Unknown or Intent.Readback or Intent.Roger when State.Step >= AtcStep.Airborne && !State.CheckedIn && heard.Callsign:
                    CheckIn(said, now);
                    break;
                // A roger with nothing pending needs no answer.
                case Intent.Roger:
                    break;
                case Intent.RequestPushStart:
                    // Push and taxi both need the clearance first. The request is refused without
                    // changing the step.
                    if (State.Step == AtcStep.NeedClearance)
                    {
                        NoClearance(said);
                        break;
                    }
                    // Push only changes the station to ground. State.Frequency keeps the ground
                    // frequency that Next set when the clearance was read back.
                    State.Station = Station.Ground;
                    State.Step = AtcStep.PushApproved;
                    // Facing is worked out only with simulator airport data and a known position;
                    // a LastLat of exactly 0 counts as no position yet. The empty After means the
                    // readback leads to nothing further.
                    var facing = SimFrom is { } ground && State.LastLat != 0 ? Taxi.PushFacing(ground, State.LastLat, State.LastLon, State.Runway) : null;
                    State.PushFacing = facing;
                    Expect(said, new($"{Callsign}, {StationName(Station.Ground)}, push and start approved{(facing == null ? "" : ", face " + facing)}.",
                        SayReadback: true), "");
                    break;
                case Intent.RequestTaxi:
                    if (State.Step == AtcStep.NeedClearance)
                    {
                        NoClearance(said);
                        break;
                    }
                    State.Station = Station.Ground;
                    State.Step = AtcStep.TaxiCleared;
                    // The route comes off the airport's own taxiways when the simulator's data has any, so the ground
                    // controller sends the pilot the way the layout actually runs rather than a stock answer.
                    var taxi = SimFrom is { } field && State.LastLat != 0 ? Taxi.ToRunway(field, State.LastLat, State.LastLon, State.Runway) : null;
                    // A null or empty route from Taxi.ToRunway falls back to "the standard route".
                    var taxiVia = taxi is { Count: > 0 } ? Via(taxi) : "the standard route";
                    // The FAA wording puts the runway first and adds hold short, and HoldShort is
                    // expected in the readback only then. The other wording names the holding
                    // point instead.
                    var where = Faa ? $"{Callsign}, {AtcWords.Runway(State.Runway)}, taxi via {taxiVia}, hold short {AtcWords.Runway(State.Runway)}."
                        : $"{Callsign}, taxi to holding point {AtcWords.Runway(State.Runway)}, via {taxiVia}.";
                    // "taxiing" matches no case in Next, so an accepted readback only clears the
                    // pending instruction.
                    Expect(said, new(where, State.Runway, HoldShort: Faa), "taxiing");
                    break;
                case Intent.ReadyForDeparture:
                    if (State.Step < AtcStep.TaxiCleared) { said.Add(Say(Callsign + ", " + (State.Step == AtcStep.NeedClearance ? "you'll need your clearance first." : "request taxi first."))); break; }
                    // On ground's station the flight is first handed to tower. If the pilot has
                    // already tuned tower and left ground, tower answers at once instead.
                    if (State.Station == Station.Ground && !OnTowerAlready()) { HandToTower(said); break; }
                    // A departure waits while the runway is in use, and behind any departure queued ahead of it at the holding point.
                    State.Station = Station.Tower;
                    // Tower's frequency is assigned here even though ground was the last one
                    // given. This matches Hears letting this call through on tower's frequency.
                    State.Frequency = FrequencyFor(Station.Tower);
                    // RunwayBusy is checked first and its reason wins; only a clear runway lets
                    // the queue at the hold decide. WaitingSince keeps the first time held, so
                    // DepartureAhead stops waiting on the queue after 180 seconds.
                    if ((RunwayBusy(_setup.From, State.Runway) ?? DepartureAhead(now)) is { } busy)
                    {
                        State.WaitingDeparture = true;
                        State.WaitingSince ??= now;
                        Expect(said, new($"{Callsign}, {StationName(Station.Tower)}, hold short {AtcWords.Runway(State.Runway)}, {busy}.",
                            State.Runway, HoldShort: true), "");
                    }
                    else
                    {
                        // With the runway and the queue clear, take-off clearance comes straight
                        // away, and the step moves to TakeoffCleared.
                        Takeoff(said);
                    }
                    break;
                case Intent.RequestHigher:
                case Intent.RequestLower:
                    // On the ground these requests get the default "say again".
                    if (State.Step < AtcStep.Airborne) goto default;
                    if (heard.Altitude is { } wanted) LevelChange(said, wanted, "");
                    else said.Add(Say(Callsign + ", say requested level."));
                    break;
                case Intent.RequestVectors:
                    if (State.Step < AtcStep.Airborne) goto default;
                    // VectorsWanted makes UseVectors true, so the approach is flown on vectors
                    // instead of along the rest of the STAR.
                    if (State.ApproachCleared) { said.Add(Say(Callsign + ", you're already cleared for the approach.")); break; }
                    State.VectorsWanted = true;
                    if (State.Station == Station.Approach)
                    {
                        // Via is dropped, so Follow stops checking the procedure's restrictions.
                        State.Via = false;
                        said.Add(Say($"{Callsign}, roger, vectors for {ApproachKind} approach {AtcWords.Runway(State.ArrivalRunway)}."));
                    }
                    else
                    {
                        said.Add(Say(Callsign + ", roger, expect vectors on arrival."));
                    }
                    break;
                case Intent.RequestDirect:
                    // A direct request with no recognised waypoint gets "say again". With one, the
                    // instruction is only read back, and nothing in State records the waypoint.
                    if (heard.Waypoint is not { } fix) goto default;
                    Expect(said, new($"{Callsign}, proceed direct {fix}.", SayReadback: true), "");
                    break;
                case Intent.Mayday:
                case Intent.Pan:
                    // While Emergency holds, Monitor, Follow's restriction calls, Separate and
                    // TooClose stand down until the emergency is cancelled. Any pending
                    // instruction is dropped.
                    State.Emergency = true;
                    State.Pending = null;
                    var urgency = heard.Intent == Intent.Mayday ? "mayday" : "pan pan";
                    // A declaration that already says what the pilot wants gets the short answer, and the request is
                    // handled straight after it.
                    var also = heard.Also != Intent.Unknown && State.Step >= AtcStep.Airborne;
                    // On the ground the reply is hold position. Airborne with a request folded
                    // into the declaration, it is the short reply, and Manage answers the request.
                    // Airborne otherwise, it is the full reply with descend, turn and squawk.
                    said.Add(Say(State.Step < AtcStep.Airborne
                        ? $"{Callsign}, roger {urgency}. Emergency services are on their way. Hold your position and advise your intentions when able."
                        : also
                            ? $"{Callsign}, roger {urgency}. You have priority, squawk seven seven zero zero."
                            : $"{Callsign}, roger {urgency}. You have priority. Descend and turn as required, squawk seven seven zero zero, and advise your intentions when able."));
                    // An event-only call: empty text, no instruction and a tag naming the urgency,
                    // for the caller to act on.
                    said.Add(new(State.Station, "", null, "atc_emergency " + (heard.Intent == Intent.Mayday ? "mayday" : "pan")));
                    if (also) Manage(heard, heard.Also, said);
                    break;
                case Intent.RequestReturn:
                case Intent.RequestHolding:
                case Intent.ReadyToContinue:
                case Intent.ContinueToDestination:
                    // Manage returns false on the ground or for an intent it does not handle,
                    // which falls to "say again".
                    if (!Manage(heard, heard.Intent, said)) goto default;
                    break;
                case Intent.RequestDiversion:
                case Intent.RequestNearest:
                case Intent.RequestOptions:
                    if (State.Step >= AtcStep.Airborne) break;  // answered by the caller, which has the airports
                    goto default;
                case Intent.CancelEmergency:
                    // The squawk is read out and the "cancelled" event raised only when an
                    // emergency was active. State.Squawk itself is never changed by the emergency.
                    if (State.Emergency) { State.Emergency = false; said.Add(Say(Callsign + ", roger, emergency cancelled. Squawk " + AtcWords.Digits(State.Squawk) + ".")); said.Add(new(State.Station, "", null, "atc_emergency cancelled")); }
                    else said.Add(Say(Callsign + ", roger."));
                    break;
                case Intent.Wilco:
                case Intent.Affirm:
                    break;
                default:
                    // The reply depends on whether the callsign was heard; without it the station
                    // answers "Station calling".
                    said.Add(Say(heard.Callsign ? Callsign + ", say again." : "Station calling, say again.")); break;
            }
        }
        return said;
    }

    /// <summary>Time has passed without the pilot saying anything.</summary>
    public List<AtcCall> Tick(SimSample s, FlightPhase phase, long now)
    {
        var said = new List<AtcCall>();

        // Before anything has been asked the flight starts out on delivery's frequency.
        if (State.Step == AtcStep.NeedClearance && State.Station == Station.Delivery && State.Frequency == null)
        {
            // Set only while nothing else has assigned a frequency, so later assignments are not
            // overwritten.
            State.Frequency = FrequencyFor(Station.Delivery);
        }

        // The position is kept only from samples that are not at exactly 0,0, so the last real
        // position survives a sample without one.
        if (s.Lat != 0 || s.Lon != 0) { State.LastLat = s.Lat; State.LastLon = s.Lon; State.LastHeading = s.Heading; }
        // The radios the controller checks the pilot's frequency against.
        State.Com1Khz = s.Com1Khz;
        State.Com2Khz = s.Com2Khz;

        // A pilot who said standby and has stayed silent for a minute is asked again.
        if (State.StandbySince is { } since && !State.StandbyAsked && now - since >= 60 && State.Pending is { } idle)
        {
            // StandbyAsked makes this a single prompt per standby, and Answer resets it on the
            // next standby or on acceptance. The prompt repeats the pending instruction's words
            // after "are you able?".
            State.StandbyAsked = true;
            said.Add(Say(Callsign + ", are you able? " + idle.Spoken));
        }
        // A departure that was held short for its runway moves off as soon as the runway and the queue clear.
        if (State.WaitingDeparture && State.Step == AtcStep.TaxiCleared && State.Pending == null && Tuned()
            && RunwayBusy(_setup.From, State.Runway) == null && DepartureAhead(now) == null)
        {
            // The hold is released only while the pilot is tuned and nothing is pending, so the
            // take-off clearance is not given to a pilot on another frequency.
            State.WaitingDeparture = false;
            State.WaitingSince = null;
            Takeoff(said);
        }
        // On the ground, arriving at the holding point, ground hands the flight to tower.
        if (State.Step == AtcStep.TaxiCleared && State.Station == Station.Ground && State.Pending == null
            && s is { OnGround: true, GroundSpeedKt: < 15 } && SimFrom is { } at
            && Taxi.MetresToHold(at, s.Lat, s.Lon, State.Runway) is { } remaining && remaining < 150)
        {
            // Applies on the ground, under 15 kt and within 150 m of the hold. The pending
            // hand-off keeps this from repeating, and once it is read back the station becomes
            // tower and the condition fails.
            HandToTower(said);
        }
        // Once airborne and climbing the tower hands the flight to departure.
        if (State.Step == AtcStep.TakeoffCleared && phase == FlightPhase.Climb && !s.OnGround && State.Pending == null)
        {
            // The step moves to Airborne only when the climb phase is reported, off the ground,
            // with nothing pending. This means the take-off clearance must have been read back
            // first.
            State.Step = AtcStep.Airborne;
            // Via starts true, so Follow checks the SID's restrictions from its first waypoint.
            // NoteVia raises "atc_via" only when the SID has any restrictions.
            State.Via = true;
            NoteVia(SidFixes(), said);
            var departFreq = FrequencyFor(Station.Departure);
            Expect(said, new($"{Callsign}, {Contact(Station.Departure, departFreq)}. Good day.", Frequency: departFreq, SayReadback: true), "departure");
        }

        // Done ends all airborne handling.
        if (State.Step >= AtcStep.Airborne && State.Step != AtcStep.Done)
        {
            Airborne(s, phase, now, said);
        }

        // None of the above may speak to a station the aircraft is not listening to, because the silence is what tells
        // the pilot they are off frequency. Instructions and events still go through.
        if (!Tuned())
        {
            // Removes only plain speech from the current station. Event calls, instructions
            // waiting on a readback, and speech from another station (such as the old station's
            // "still on my frequency") stay.
            said.RemoveAll(c => c.Event == null && c.Expect == null && c.Station == State.Station);
        }
        return said;
    }

    private void Answer(Instruction pending, Heard heard, long now, List<AtcCall> calls)
    {
        // Readback.Check grades the answer against the pending instruction, taking the attempt
        // count into account. Each outcome below decides what State keeps.
        var result = Readback.Check(pending, heard, State.Attempt);
        switch (result.Outcome)
        {
            case Outcome.Accepted:
                // Only hand-off instructions move the assigned frequency. The old frequency and
                // station are kept so Airborne can have the old station call a pilot who stayed
                // behind.
                if (State.After is "departure" or "centre" or "approach" or "tower" or "ground")
                {
                    State.OldFrequency = State.Frequency;
                    State.OldStation = State.Station;
                    // The station itself changes later in Next, through Handover, which also
                    // starts the check-in timers.
                    State.Frequency = pending.Frequency;
                }
                State.Pending = null;
                State.Attempt = 1;
                State.StandbySince = null;
                State.StandbyAsked = false;
                // AnsweredAt lets Pilot drop an echoed acknowledgement for the next fifteen
                // seconds.
                State.AnsweredAt = now;
                Next(calls);
                break;
            case Outcome.Correct:
                // Correct and ReadBackPlease both keep the instruction pending and raise Attempt
                // for the next check. Only the part named by the check is repeated.
                State.Attempt++;
                calls.Add(Say(Callsign + ", negative, " + Value(pending, result.What) + "."));
                break;
            case Outcome.ReadBackPlease:
                State.Attempt++;
                calls.Add(Say(Callsign + ", read back " + result.What + "."));
                break;
            case Outcome.SayAgain:
                // Repeats the whole instruction without counting an attempt.
                calls.Add(Say(pending.Spoken));
                break;
            case Outcome.Standby:
                // Pending stays. Tick prompts once if the pilot is still silent a minute later.
                State.StandbySince = now;
                State.StandbyAsked = false;
                break;
            case Outcome.Unable:
            case Outcome.Negative:
                // Refusing a level once airborne releases the pending instruction. Example:
                // cleared to 15000 and unable at 12480 with no level named. The level rounds to
                // 12000, which becomes the cleared altitude, and because 15000 is above it the
                // pilot is asked to advise when able higher.
                if (pending.Altitude.HasValue && State.Step >= AtcStep.Airborne)
                {
                    State.Pending = null;
                    State.Attempt = 1;
                    if (heard.Altitude is { } wanted && wanted != pending.Altitude)
                    {
                        // A different level named in the refusal is given straight away as a new
                        // clearance.
                        LevelChange(calls, wanted, "roger, ");
                        return;
                    }
                    var level = (int)Math.Round(State.LastAltitude / 1000d) * 1000;
                    State.ClearedAltitude = level;
                    calls.Add(Say($"{Callsign}, roger, maintain {AtcWords.Altitude(level, TransitionFt)}, advise when able {(pending.Altitude > level ? "higher" : "lower")}."));
                    return;
                }
                // Any other refusal drops the instruction without repeating it. The step is not
                // rolled back; for example, a refused push leaves PushApproved set.
                State.Pending = null;
                State.Attempt = 1;
                calls.Add(Say(Callsign + ", roger, advise when ready."));
                break;
        }
    }

    /// <summary>What follows once the pilot has read an instruction back correctly.</summary>
    private void Next(List<AtcCall> calls)
    {
        // After is read and emptied before acting, so the same follow-up cannot run twice.
        var after = State.After;
        State.After = "";
        switch (after)
        {
            case "cleared":
                var ground = FrequencyFor(Station.Ground);
                // The clearance's readback moves the flight to ground at once, with no check-in.
                // Station and Frequency change here rather than through Handover.
                calls.Add(Say(Faa
                    ? Callsign + ", readback correct. " + Cap(Contact(Station.Ground, ground)) + " when ready to push."
                    : Callsign + ", readback correct. " + Cap(Contact(Station.Ground, ground)) + " for push and start when ready."));
                State.Station = Station.Ground;
                State.Frequency = ground;
                break;
            case "departure":
                Handover(Station.Departure);
                break;
            case "centre":
                Handover(Station.Centre);
                break;
            case "approach":
                Handover(Station.Approach);
                break;
            case "tower":
                // The same "tower" follow-up serves the origin tower before take-off and the
                // arrival tower once airborne.
                Handover(State.Step < AtcStep.Airborne ? Station.Tower : Station.ArrivalTower);
                break;
            case "ground":
                Handover(Station.ArrivalGround);
                break;
            case "done":
                // "done" follows the arrival ground's taxi instruction. Its readback ends the
                // flight, and Tick then skips all airborne handling.
                State.Station = Station.Done;
                State.Step = AtcStep.Done;
                break;
        }
    }

    /// <summary>Great-circle distance to the arrival airport in nautical miles.</summary>
    private double DistanceToDestination(SimSample s)
    {
        static double Rad(double degrees) => degrees * Math.PI / 180;
        var dLat = Rad(Arrival.Latitude - s.Lat);
        var dLon = Rad(Arrival.Longitude - s.Lon);
        var h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
            + Math.Cos(Rad(s.Lat)) * Math.Cos(Rad(Arrival.Latitude)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Haversine: h is the squared half-chord. Asin of its root, clamped at 1 against rounding,
        // gives half the central angle, and 6880.13 is twice an Earth radius of about 3440
        // nautical miles, so the result comes out in nautical miles.
        return 6880.13 * Math.Asin(Math.Min(1, Math.Sqrt(h)));
    }

    /// <summary>How far out the descent starts: three miles a thousand feet, plus fifteen.</summary>
    private double DescentNm => (_setup.CruiseFt - Arrival.ElevationFt) / 1000d * 3 + 15;

    /// <summary>Minutes until the controller gives the descent, or null when it will not.</summary>
    public double? MinutesToDescent(SimSample s)
    {
        // Null once the descent is given, while diverting, or at 100 kt ground speed or less,
        // which also keeps the division safe. DescentNm for cruise 35000 over a 500 ft field is
        // 34.5 × 3 + 15 = 118.5. At 200 nm and 450 kt that gives 81.5 / 450 × 60 ≈ 10.9 minutes,
        // and 0 once inside DescentNm.
        if (State.DescentGiven || State.DivertTo != null || !(s.GroundSpeedKt > 100)) return null;
        return Math.Max(0, DistanceToDestination(s) - DescentNm) / s.GroundSpeedKt * 60;
    }

    /// <summary>
    /// Field elevation plus 3000, to the nearest thousand, and at least 3000. Math.Round sends
    /// halves to even: elevation 200 gives 3000 and 1600 gives 5000, while 500 and 1500 both give
    /// 4000.
    /// </summary>
    private int ApproachAltitude => Math.Max(3000, (int)Math.Round((Arrival.ElevationFt + 3000) / 1000d) * 1000);

    /// <summary>
    /// Transition for the arrival airport, used for wording on approach and arrival tower.
    /// TransitionFt follows the origin.
    /// </summary>
    private int ArrivalTransitionFt => Transition.For(Arrival.Ident, Arrival.Country);

    private void Airborne(SimSample s, FlightPhase phase, long now, List<AtcCall> calls)
    {
        // LastAltitude keeps the last airborne reading; CheckInWords, LevelChange, Hold and Divert
        // compare against it.
        if (!s.OnGround) State.LastAltitude = (int)s.AltFt;
        if (State.ArrivalRunway.Length == 0)
        {
            // Worked out on the first airborne tick from the arrival METAR's wind. Divert sets it
            // again for a new airport.
            State.ArrivalRunway = Runways.InUse(Arrival, Runways.WindOf(ArrivalMetar), _setup.MinRunwayFt)?.Name ?? "";
        }
        var distance = DistanceToDestination(s);
        // free means nothing is pending and the pilot is on the assigned frequency. The routine
        // calls further down need it, while the "still on my frequency" call needs the pilot off
        // the assigned frequency.
        var free = State.Pending == null && Tuned();

        // Still on the old frequency a minute after the hand-off: the old station says so.
        if (!State.CheckedIn && State.HandedAt is { } handed && now - handed >= 60 && !State.StillOnAsked && !Tuned()
            && State.OldFrequency is { } old && IsTuned(old) && State.Frequency is { } frequency)
        {
            // Said after 60 s, while the old frequency is still tuned and the new one is not, and
            // once per hand-off; Handover resets StillOnAsked. The call is attributed to
            // OldStation, so Tick's off-frequency filter keeps it.
            State.StillOnAsked = true;
            calls.Add(new(State.OldStation, $"{Callsign}, you're still on my frequency, {Contact(State.Station, frequency)}.", null, null));
        }
        // On the new frequency but silent: the new station calls.
        if (!State.CheckedIn && State.HandedAt is { } since && free && !State.HowDoYouReadAsked && now - since >= 90 && State.Station != Station.Done)
        {
            // Asked after 90 s with the pilot tuned but silent, once per hand-off. HandedAt stays
            // null while a hand-off instruction is pending, because Expect clears it.
            State.HowDoYouReadAsked = true;
            calls.Add(Say($"{Callsign}, {StationName(State.Station)}, how do you read?"));
        }

        if (phase == FlightPhase.GoAround && State.LandingCleared)
        {
            // A go-around after landing clearance resets the approach to a vectored one at
            // ApproachAltitude. After "approach" hands the flight to approach once the readback is
            // accepted, and the return skips everything else this tick.
            State.LandingCleared = false;
            State.ApproachCleared = false;
            State.LandingHeld = false;
            State.VectorsWanted = true;
            State.VectorLeg = VectorLeg.None;
            State.VectorHeading = 0;
            State.ClearedAltitude = ApproachAltitude;
            State.ClimbingTo = true;
            State.Station = Station.ArrivalTower;
            Expect(calls, new($"{Callsign}, roger, climb {AtcWords.Altitude(ApproachAltitude, ArrivalTransitionFt)}, fly runway heading.",
                Altitude: ApproachAltitude), "approach");
            return;
        }

        // Monitor and Follow run on every airborne tick, even with something pending or off
        // frequency. Everything after them needs the pilot free and checked in.
        Monitor(s, now, calls);
        Follow(s, calls);
        if (!free || !State.CheckedIn) return;
        // Separate speaks first. When it has said anything, the station's routine call waits for a
        // later tick.
        if (Separate(s, distance, now, calls)) return;
        // Holding stops routine progress until ReadyToContinue, ContinueToDestination or a divert
        // clears it.
        if (State.Holding) return;

        switch (State.Station)
        {
            // A divert is handed to approach within 45 nm, from departure or centre. This case
            // comes before the plain ones, so it wins for those stations.
            case Station.Departure or Station.Centre when State.DivertTo != null && distance <= 45:
            {
                var approach = FrequencyFor(Station.Approach);
                Expect(calls, new($"{Callsign}, {Contact(Station.Approach, approach)}.", Frequency: approach, SayReadback: true), "approach");
                break;
            }
            case Station.Departure:
            {
                // Departure hands to centre within 1500 ft of the cleared level or 300 s after
                // check-in, e.g. cleared to 15000 and passing 13600. The pending hand-off keeps
                // this from repeating.
                if (s.AltFt >= State.ClearedAltitude - 1500 || State.CheckedInAt is { } checkedIn && now - checkedIn >= 300)
                {
                    var centre = FrequencyFor(Station.Centre);
                    Expect(calls, new($"{Callsign}, {Contact(Station.Centre, centre)}. Good day.", Frequency: centre, SayReadback: true), "centre");
                }
                break;
            }
            case Station.Centre:
            {
                // The descent comes when the distance falls to DescentNm; the hand-off to approach
                // comes on a later tick within 45 nm. DescentGiven stops the descent repeating,
                // and the pending instruction each one leaves makes free false until it is read
                // back.
                if (!State.DescentGiven && distance <= DescentNm)
                {
                    State.DescentGiven = true;
                    // The STAR's top level when it is usable. Otherwise field elevation plus 10000
                    // to the nearest thousand, at least 10000, e.g. elevation 1800 gives 12000.
                    var level = StarLevel() ?? Math.Max(10000, (int)Math.Round((Arrival.ElevationFt + 10000) / 1000d) * 1000);
                    LevelChange(calls, level, "");
                }
                else if (State.DescentGiven && distance <= 45)
                {
                    var approach = FrequencyFor(Station.Approach);
                    Expect(calls, new($"{Callsign}, {Contact(Station.Approach, approach)}.", Frequency: approach, SayReadback: true), "approach");
                }
                break;
            }
            case Station.Approach:
            {
                // The branches are tried in order and at most one speaks per tick. First the 220
                // kt reduction between 30 and 18 nm, unless sequencing already asked for 220 or
                // less. Then vectors, then 160 kt between 14 and 10 nm once cleared. Then approach
                // clearance inside 18 nm when not vectored, and tower inside 10 nm.
                if (State.SpeedStage == 0 && distance <= 30 && distance > 18 && (State.SeqSpeed == 0 || State.SeqSpeed > 220))
                {
                    State.SpeedStage = 1;
                    Expect(calls, new($"{Callsign}, reduce speed two two zero knots.", Speed: 220), "");
                }
                else if (!State.ApproachCleared && UseVectors && Final is { } final)
                {
                    // Vector speaks only when the leg changes, so most ticks add nothing here.
                    // Final is null without an arrival runway, which lets the clearance branch
                    // take over.
                    Vector(s, final, calls);
                }
                else if (State.ApproachCleared && State.SpeedStage < 2 && distance <= 14 && distance > 10)
                {
                    State.SpeedStage = 2;
                    Expect(calls, new($"{Callsign}, reduce speed one six zero knots until four miles.", Speed: 160), "");
                }
                else if (!State.ApproachCleared && distance <= 18)
                {
                    State.ApproachCleared = true;
                    Expect(calls, new($"{Callsign}, cleared {ApproachKind} approach {AtcWords.Runway(State.ArrivalRunway)}.", State.ArrivalRunway), "");
                }
                else if (State.ApproachCleared && distance <= 10)
                {
                    var tower = FrequencyFor(Station.ArrivalTower);
                    Expect(calls, new($"{Callsign}, {Contact(Station.ArrivalTower, tower)}.", Frequency: tower, SayReadback: true), "tower");
                }
                break;
            }
            case Station.ArrivalTower:
            {
                // After touchdown or during taxi-in, tower sends the flight to arrival ground.
                // After "ground" hands it over, and CheckIn then gives the taxi to the stand.
                if (s.OnGround && phase is FlightPhase.Landing or FlightPhase.TaxiIn)
                {
                    var ground = FrequencyFor(Station.ArrivalGround);
                    Expect(calls, new($"{Callsign}, vacate when able, {Contact(Station.ArrivalGround, ground)}.", Frequency: ground, SayReadback: true), "ground");
                }
                break;
            }
        }

        // Applies inside 5 nm on arrival tower without a landing clearance. Landing either clears
        // the flight or, with the runway busy, holds it once with LandingHeld.
        if (State.Station == Station.ArrivalTower && !State.LandingCleared && distance <= 5 && !s.OnGround && free)
        {
            Landing(calls);
        }
    }

    /// <summary>Watches the cleared level and tells the pilot off once they have been off it for fifteen seconds.</summary>
    private void Monitor(SimSample s, long now, List<AtcCall> calls)
    {
        // Cleared for the approach, the flight descends below the approach altitude on final.
        if (State.ClearedAltitude <= 0 || s.OnGround || State.Emergency || State.LandingCleared || State.ApproachCleared)
        {
            // BustSince is cleared whenever no level is being watched, so an earlier deviation
            // does not count later.
            State.BustSince = null;
            return;
        }
        // Only overshooting in the direction of travel counts: climbing, more than 300 ft above;
        // descending or level, more than 300 ft below. Example: climbing to 10000, 10250 is fine
        // and 10350 starts the timer, while a flight still below its level is not flagged.
        if (!(State.ClimbingTo ? s.AltFt > State.ClearedAltitude + 300 : s.AltFt < State.ClearedAltitude - 300))
        {
            State.BustSince = null;
            return;
        }
        State.BustSince ??= now;
        // Said once per clearance. BustNoted is reset by LevelChange, CheckIn, Vector's descent
        // and Divert.
        if (now - State.BustSince >= 15 && !State.BustNoted)
        {
            State.BustNoted = true;
            var transition = State.Station is Station.Approach or Station.ArrivalTower ? ArrivalTransitionFt : TransitionFt;
            calls.Add(Say(Callsign + ", check altitude, you were cleared " + AtcWords.Altitude(State.ClearedAltitude, transition) + "."));
            // The "proc_miss atc_level" event goes out only when State.Fo.Control is false.
            if (!State.Fo.Control) calls.Add(new(State.Station, "", null, "proc_miss atc_level"));
        }
    }

    private List<SimLeg>? SidFixes()
    {
        var route = _setup.Route.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sid = SimFrom?.Departure(Sid);
        if (sid == null) return null;
        // The route's second token and the departure runway pick the SID's legs. The list
        // Restrictions.Fixes returns is what Follow walks and indexes with ProcNext.
        return Restrictions.Fixes(sid.LegsFor(State.Runway, route.ElementAtOrDefault(1)));
    }

    private List<SimLeg>? StarFixes()
    {
        var route = _setup.Route.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var star = SimStar?.Arrival(Star);
        // Needs at least two route tokens, because the token before the last one is passed to
        // ArrivalLegsFor with the arrival runway.
        if (star == null || route.Length < 2) return null;
        return Restrictions.Fixes(star.ArrivalLegsFor(route[^2], State.ArrivalRunway));
    }

    /// <summary>
    /// ProcKind values: 0 not started, 1 SID, 2 STAR, 3 finished. Only 1 and 2 have legs.
    /// </summary>
    private List<SimLeg>? ActiveFixes() => State.ProcKind switch
    {
        1 => SidFixes(),
        2 => StarFixes(),
        _ => null
    };

    /// <summary>
    /// The legs still ahead, after the ProcNext legs Follow has passed. It is empty when no
    /// procedure is active.
    /// </summary>
    private List<SimLeg> Remaining() => ActiveFixes()?.Skip(State.ProcNext).ToList() ?? new List<SimLeg>();

    /// <summary>The next restriction on the procedure being flown, shortened for display, or null.</summary>
    public string? NextRestriction
    {
        get
        {
            // Null unless the flight is following a procedure's restrictions (Via).
            if (!(State.Via && State.ProcKind is 1 or 2)) return null;
            var leg = Remaining().FirstOrDefault(l => l.HasAltitude || l.SpeedKt > 0);
            return leg == null ? null : Restrictions.Short(leg);
        }
    }

    private void NoteVia(List<SimLeg>? fixes, List<AtcCall> calls)
    {
        // Once ViaNoted is set, no further "atc_via" event is raised.
        if (!State.ViaNoted && fixes != null && Restrictions.HasAny(fixes))
        {
            State.ViaNoted = true;
            calls.Add(new(State.Station, "", null, "atc_via"));
        }
    }

    /// <summary>Walks the SID and then the STAR fix by fix, checking the restriction at each fix passed.</summary>
    private void Follow(SimSample s, List<AtcCall> calls)
    {
        // The first call starts the flight on the SID.
        if (State.ProcKind == 0) State.ProcKind = 1;
        var fixes = ActiveFixes();
        // With no SID, or its last leg passed, the flight switches to the STAR from its first leg
        // and returns. Via turns false, so the STAR's restrictions are checked only once CheckIn
        // at approach sets Via again.
        if (State.ProcKind == 1 && (fixes == null || State.ProcNext >= fixes.Count))
        {
            State.ProcKind = 2;
            State.ProcNext = 0;
            State.ProcClosest = double.MaxValue;
            State.Via = false;
            State.RestrictionNoted = false;
            return;
        }
        // With no STAR the kind stays 2 and nothing is checked; ProcKind 3 also stops here.
        if (fixes == null || State.ProcKind is not (1 or 2)) return;
        if (State.ProcNext >= fixes.Count)
        {
            // STAR finished: ProcKind 3, which also makes UseVectors true.
            State.ProcKind = 3;
            return;
        }
        var next = State.ProcNext;
        var closest = State.ProcClosest;
        // Restrictions.Passed moves next and closest on through ref, and a non-null result is the
        // leg just passed. Both are written back so the progress carries to the next tick.
        var passed = Restrictions.Passed(fixes, ref next, ref closest, s.Lat, s.Lon);
        State.ProcNext = next;
        State.ProcClosest = closest;
        // Progress is tracked even when not flying via or in an emergency. The restriction itself
        // is checked only while Via holds and there is no emergency.
        if (passed == null || !State.Via || State.Emergency) return;

        var (offFt, tooFast) = Restrictions.Check(passed, s.AltFt, s.IasKt);
        var transition = State.ProcKind == 2 ? ArrivalTransitionFt : TransitionFt;
        // Altitude comes first: a speed limit at the same waypoint is mentioned only when the
        // altitude was within limits. The event fires for a miss of 1000 ft or more, once for the
        // SID and once more for the STAR, and only when State.Fo.Control is false.
        if (offFt > 0)
        {
            calls.Add(Say($"{Callsign}, check altitude, {Restrictions.SpokenFix(passed.Fix)} is {Restrictions.Describe(passed, transition)}."));
            if (offFt >= 1000 && !State.RestrictionNoted && !State.Fo.Control)
            {
                State.RestrictionNoted = true;
                calls.Add(new(State.Station, "", null, "proc_miss atc_restriction"));
            }
        }
        else if (tooFast)
        {
            calls.Add(Say($"{Callsign}, check speed, {Restrictions.SpokenFix(passed.Fix)} has a limit of {AtcWords.Digits(passed.SpeedKt.ToString(CultureInfo.InvariantCulture))} knots."));
        }
    }

    /// <summary>The highest level on the STAR, used as the first descent, when it is a sensible one.</summary>
    private int? StarLevel()
    {
        var star = SimStar?.Arrival(Star);
        if (star == null) return null;
        // The legs that carry an altitude, each counted at the larger of its two bounds.
        var levels = star.ArrivalLegsFor(null, State.ArrivalRunway).Where(l => l.HasAltitude).Select(l => Math.Max(l.Alt1Ft, l.Alt2Ft)).ToList();
        if (levels.Count == 0) return null;
        var top = levels.Max();
        // Levels below 6000, or at or above cruise, are rejected. The rest rounds to the thousand
        // with halves to even, so 11500 and 12500 both give 12000.
        if (top < 6000 || top >= _setup.CruiseFt) return null;
        return (int)Math.Round(top / 1000d) * 1000;
    }

    /// <summary>
    /// Approach type from the simulator's data for the arrival runway, or "ILS" when there is none.
    /// </summary>
    private string ApproachKind => SimArrival?.ApproachFor(State.ArrivalRunway)?.Kind ?? "ILS";

    public FinalCourse? Final => State.ArrivalRunway.Length > 0 ? FinalCourse.For(State.ArrivalRunway, SimArrival, Arrival) : null;

    /// <summary>Whether the approach is flown on vectors rather than along the rest of the STAR.</summary>
    private bool UseVectors
    {
        get
        {
            // Vectors are used unless the pilot has not asked for them, no leg has been given yet,
            // and a STAR with legs is being flown. In that case vectors start only once every STAR
            // leg has been passed.
            if (!State.VectorsWanted && State.VectorLeg == VectorLeg.None && State.ProcKind == 2 && StarFixes() is { Count: > 0 })
                return Remaining().Count == 0;
            return true;
        }
    }

    private void Vector(SimSample s, FinalCourse final, List<AtcCall> calls)
    {
        // TooClose lets Vectors.Leg choose the next leg with the traffic ahead in mind. An
        // unchanged leg says nothing.
        var leg = Vectors.Leg(final, s.Lat, s.Lon, State.VectorLeg, TooClose(s, DistanceToDestination(s)));
        if (leg == State.VectorLeg) return;
        State.VectorLeg = leg;
        State.Via = false;
        var bearing = Vectors.Bearing(final, s.Lat, s.Lon, leg);
        // final.Magnetic turns the bearing into the spoken heading. The turn direction is judged
        // from the aircraft's heading against the bearing as Vectors.Bearing gave it.
        var heading = final.Magnetic(bearing);
        State.VectorHeading = heading;
        var turn = Geo.Turn(s.Heading, bearing);
        // Under 10° of turn the call is "fly heading"; otherwise the sign of Geo.Turn picks right
        // or left.
        var fly = Math.Abs(turn) < 10 ? "fly " + AtcWords.Heading(heading) : "turn " + (turn > 0 ? "right" : "left") + " " + AtcWords.Heading(heading);
        var runway = AtcWords.Runway(State.ArrivalRunway);
        var altitude = AtcWords.Altitude(ApproachAltitude, ArrivalTransitionFt);
        // A descent is added only on base or final, and only when the cleared level is above
        // ApproachAltitude; downwind keeps the level. The new level resets the bust check.
        int? descend = leg == VectorLeg.Downwind || State.ClearedAltitude <= ApproachAltitude ? null : ApproachAltitude;
        if (descend is { } to)
        {
            State.ClearedAltitude = to;
            State.ClimbingTo = false;
            State.BustSince = null;
            State.BustNoted = false;
        }
        var descendWords = descend == null ? "" : ", descend " + altitude;
        switch (leg)
        {
            case VectorLeg.Downwind:
                Expect(calls, new($"{Callsign}, {fly}, vectors for {ApproachKind} approach {runway}.", Heading: heading), "");
                break;
            case VectorLeg.Base:
                Expect(calls, new($"{Callsign}, {fly}{descendWords}.", Altitude: descend, Heading: heading), "");
                break;
            default:
                // Final clears the approach. The non-FAA wording reads the distance along the
                // final course, rounded and at least 1. The FAA wording expects ApproachAltitude
                // in the readback, the other only the descent when one was given.
                State.ApproachCleared = true;
                var miles = final.Relative(s.Lat, s.Lon).X;
                var spokenMiles = AtcWords.Digits(((int)Math.Max(1, Math.Round(miles))).ToString(CultureInfo.InvariantCulture));
                var text = Faa
                    ? $"{Callsign}, {fly}, maintain {altitude} until established on the {(ApproachKind == "ILS" ? "localizer" : "final approach course")}, cleared {ApproachKind} {runway} approach."
                    : $"{Callsign}, {fly}, {spokenMiles} miles from touchdown{descendWords}, cleared {ApproachKind} approach {runway}.";
                Expect(calls, new(text, State.ArrivalRunway, Faa ? ApproachAltitude : descend, heading), "");
                break;
        }
    }

    /// <summary>
    /// Capitalises the first character, leaving an empty string as it is.
    /// </summary>
    private static string Cap(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    private void HandToTower(List<AtcCall> calls)
    {
        // After "tower" makes Next hand the flight to the origin tower while it is still on the
        // ground.
        var tower = FrequencyFor(Station.Tower);
        Expect(calls, new($"{Callsign}, {Contact(Station.Tower, tower)}.", Frequency: tower, SayReadback: true), "tower");
    }

    /// <summary>Whether the pilot has already changed over to the tower by themselves.</summary>
    private bool OnTowerAlready()
    {
        // Without radio data the pilot is not taken to be on tower. It counts when tower is tuned
        // and ground is not, or when there is no ground frequency to compare.
        if (State.Com1Khz == null && State.Com2Khz == null) return false;
        var tower = FrequencyFor(Station.Tower);
        if (tower != null && IsTuned(tower))
        {
            var ground = FrequencyFor(Station.Ground);
            return ground == null || !IsTuned(ground);
        }
        return false;
    }

    private void Handover(Station next)
    {
        // Resets the per-hand-off prompts and starts their timers at LastHeardAt, the time of the
        // readback that led here. Answer has already switched the frequency.
        State.Station = next;
        State.CheckedIn = false;
        State.HowDoYouReadAsked = false;
        State.StillOnAsked = false;
        State.HandedAt = State.LastHeardAt;
    }

    /// <summary>What the pilot's last call sounded like in proper phraseology, or null.</summary>
    public string? LastPilotCall { get; private set; }

    /// <summary>The channel a station is heard on, shared with other flights on the same station.</summary>
    public string? ChannelOf(Station station) => station switch
    {
        Station.Delivery => _setup.From.Ident + " DEL",
        Station.Ground => _setup.From.Ident + " GND",
        Station.Tower => _setup.From.Ident + " TWR",
        Station.Departure => _setup.From.Ident + " DEP",
        Station.Centre => string.Create(CultureInfo.InvariantCulture, $"CTR {Math.Floor(State.LastLat / 5) * 5:0},{Math.Floor(State.LastLon / 5) * 5:0}"),
        Station.Approach => Arrival.Ident + " APP",
        Station.ArrivalTower => Arrival.Ident + " TWR",
        Station.ArrivalGround => Arrival.Ident + " GND",
        _ => null
    };

    /// <summary>
    /// No channel while off frequency. Centre's channel is the 5° cell of the last position,
    /// floored: lat 51.4, lon -0.5 gives CTR 50,-5, so flights in the same cell share it.
    /// </summary>
    public string? Channel => Tuned() ? ChannelOf(State.Station) : null;

    /// <summary>
    /// The pilot's call in model phrasing, for LastPilotCall. It is null when the intent has no
    /// wording.
    /// </summary>
    private string? PilotCall(Heard heard, Instruction? pending)
    {
        var station = StationName(State.Station);
        // An acknowledgement of a pending instruction is shown as the full readback when the
        // instruction needs one, and as "Wilco" otherwise.
        if (pending != null && heard.Intent is Intent.Readback or Intent.Roger or Intent.Wilco or Intent.Affirm)
        {
            return pending.NeedsReadback ? Cap(ReadbackOf(pending)) + ", " + Callsign + "." : "Wilco, " + Callsign + ".";
        }
        // Approach and arrival tower speak levels against the arrival's transition; the other
        // stations use the origin's.
        var transition = State.Station is Station.Approach or Station.ArrivalTower ? ArrivalTransitionFt : TransitionFt;
        return heard.Intent switch
        {
            Intent.RequestClearance => $"{station}, {Callsign}, request clearance to {AtcWords.Place(Arrival.Name)}.",
            Intent.RequestPushStart => station + ", " + Callsign + ", request push and start.",
            Intent.RequestTaxi => station + ", " + Callsign + ", request taxi.",
            Intent.ReadyForDeparture => StationName(Station.Tower) + ", " + Callsign + ", ready for departure.",
            Intent.Unknown or Intent.Readback or Intent.Roger or Intent.CheckIn when NeedsCheckIn => $"{station}, {Callsign}, {CheckInWords()}.",
            Intent.RequestHigher or Intent.RequestLower when heard.Altitude is { } wanted => $"{station}, {Callsign}, request {AtcWords.Altitude(wanted, transition)}.",
            Intent.RequestVectors => station + ", " + Callsign + ", request vectors.",
            Intent.RequestDirect => $"{station}, {Callsign}, request direct{(heard.Waypoint is { } fix && Regex.IsMatch(fix, "^[A-Z]{2,5}$") ? " " + fix : "")}.",
            Intent.Mayday => $"Mayday, mayday, mayday, {station}, {Callsign}.",
            Intent.Pan => $"Pan pan, pan pan, pan pan, {station}, {Callsign}.",
            Intent.CancelEmergency => station + ", " + Callsign + ", cancel emergency.",
            Intent.RadioCheck => station + ", " + Callsign + ", radio check.",
            Intent.Unable => heard.Altitude is { } level ? $"Unable, request {AtcWords.Altitude(level, transition)}, {Callsign}." : "Unable, " + Callsign + ".",
            Intent.Standby => "Standby, " + Callsign + ".",
            Intent.Negative => "Negative, " + Callsign + ".",
            Intent.SayAgain => "Say again, " + Callsign + ".",
            _ => null
        };
    }

    /// <summary>Whether the pilot still has to check in with the station they were handed to.</summary>
    public bool NeedsCheckIn => State.Step >= AtcStep.Airborne && !State.CheckedIn && State.Station != Station.Done && State.Pending == null;

    /// <summary>What the pilot says after the station and callsign when checking in.</summary>
    public string CheckInWords()
    {
        // Example: at 8740 ft and cleared to 6000, passing rounds to 8700, and the 2740 ft gap
        // gives "passing ... for ...". Within 300 ft of the cleared level only the level is given.
        // Once cleared for the approach, the approach and runway replace the altitude.
        var transition = State.Station is Station.Approach or Station.ArrivalTower ? ArrivalTransitionFt : TransitionFt;
        var passing = AtcWords.Altitude((int)Math.Round(State.LastAltitude / 100d) * 100, transition);
        if (State.ApproachCleared && State.ArrivalRunway.Length > 0)
            return "with you, " + ApproachKind + " " + AtcWords.Runway(State.ArrivalRunway);
        if (State.ClearedAltitude <= 0 || Math.Abs(State.ClearedAltitude - State.LastAltitude) <= 300)
            return "with you, " + passing;
        return "with you, passing " + passing + " for " + AtcWords.Altitude(State.ClearedAltitude, transition);
    }

    /// <summary>A correct readback of the pending instruction, as though the pilot had said it.</summary>
    public Heard? ReadbackHeard()
    {
        var pending = State.Pending;
        if (pending == null) return null;
        // Carries exactly the pending instruction's values. The flight-level flag compares with
        // the origin's transition, and a null altitude compares as false.
        return new Heard(Intent.Readback, true, pending.Runway, pending.Altitude, pending.Altitude >= TransitionFt, pending.Heading, pending.Speed,
            pending.Squawk, pending.Frequency, pending.Qnh, null, pending.HoldShort, pending.Takeoff, pending.Land, pending.LineUp, "", true, null, Intent.Unknown);
    }

    /// <summary>The instruction as the pilot reads it back: without the callsign and the station.</summary>
    public string ReadbackOf(Instruction said)
    {
        // Drops the final full stop, then the callsign prefix, then at most one station-name
        // prefix. For example, "CS, P Tower, runway ..., cleared to land." becomes "runway ...,
        // cleared to land".
        var text = said.Spoken.TrimEnd('.');
        if (text.StartsWith(Callsign + ", ", StringComparison.Ordinal)) text = text[(Callsign.Length + 2)..];
        foreach (var station in Enum.GetValues<Station>())
        {
            var name = StationName(station);
            if (name.Length > 0 && text.StartsWith(name + ", ", StringComparison.Ordinal))
            {
                text = text[(name.Length + 2)..];
                break;
            }
        }
        return text;
    }

    /// <summary>Whether the pilot is tuned to the station handling the flight.</summary>
    public bool Tuned() => State.Frequency is not { } frequency || IsTuned(frequency);

    /// <summary>
    /// Tuned also counts no assigned frequency as tuned. Here no radio data, or a frequency that
    /// does not parse, counts as tuned too. Otherwise either radio must be within 4 kHz: "118.700"
    /// is 118700 kHz, so 118702 matches and 118705 does not.
    /// </summary>
    private bool IsTuned(string mhz)
    {
        static bool Near(double? radio, double khz) => radio is { } tuned && Math.Abs(tuned - khz) < 4;
        if (State.Com1Khz == null && State.Com2Khz == null
            || !double.TryParse(mhz, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return true;
        return Near(State.Com1Khz, value * 1000) || Near(State.Com2Khz, value * 1000);
    }

    /// <summary>Whether the station hears the call: emergencies always, anything else only on its frequency.</summary>
    private bool Hears(Heard heard)
    {
        // Mayday and pan are heard on any frequency.
        if (heard.Intent is Intent.Mayday or Intent.Pan || Tuned()) return true;
        // Ready for departure is also heard on tower's frequency while taxi-cleared, although the
        // assigned frequency is still ground's.
        if (heard.Intent == Intent.ReadyForDeparture && State.Step == AtcStep.TaxiCleared && FrequencyFor(Station.Tower) is { } tower)
            return IsTuned(tower);
        return false;
    }

    private void CheckIn(List<AtcCall> calls, long now)
    {
        // CheckedInAt starts departure's 300 s timer for the hand-off to centre.
        State.CheckedIn = true;
        State.CheckedInAt = now;
        var station = StationName(State.Station);
        switch (State.Station)
        {
            case Station.Departure:
            {
                // Departure climbs to cruise or 17000 (FAA) or 15000, whichever is lower, e.g.
                // cruise 12000 gives 12000. Via is kept only while SID legs with restrictions
                // remain, and it picks the "climb via SID" wording.
                var level = Math.Min(_setup.CruiseFt, Faa ? 17000 : 15000);
                State.ClearedAltitude = level;
                State.ClimbingTo = true;
                State.BustSince = null;
                State.BustNoted = false;
                State.Via = State.ProcKind == 1 && Remaining().Any(l => l.HasAltitude || l.SpeedKt > 0);
                var climb = !State.Via ? "climb " + AtcWords.Altitude(level, TransitionFt)
                    : Faa ? "climb via SID except maintain " + AtcWords.Altitude(level, TransitionFt)
                    : "climb via SID to " + AtcWords.Altitude(level, TransitionFt);
                Expect(calls, new($"{Callsign}, {station}, identified, {climb}.", Altitude: level), "");
                break;
            }
            case Station.Centre:
            {
                // Centre clears the climb to cruise unless the descent has already been given;
                // afterwards it only confirms identification.
                if (!State.DescentGiven)
                {
                    State.ClearedAltitude = _setup.CruiseFt;
                    State.ClimbingTo = true;
                    State.BustSince = null;
                    State.BustNoted = false;
                    State.Via = false;
                    Expect(calls, new($"{Callsign}, {station}, climb {AtcWords.Altitude(_setup.CruiseFt, TransitionFt)}.", Altitude: _setup.CruiseFt), "");
                }
                else
                {
                    calls.Add(Say(Callsign + ", " + station + ", identified."));
                }
                break;
            }
            case Station.Approach:
            {
                // When the controller chose vectors without the pilot asking, the level is 2000
                // above ApproachAltitude. With the STAR still to fly, Via covers its remaining
                // restrictions and NoteVia raises the event once.
                var vectors = UseVectors;
                var fixes = State.ProcKind == 2 && !vectors ? Remaining() : new List<SimLeg>();
                State.Via = Restrictions.HasAny(fixes);
                if (State.Via) NoteVia(fixes, calls);
                var level = vectors && !State.VectorsWanted ? ApproachAltitude + 2000 : ApproachAltitude;
                State.ClearedAltitude = level;
                // The verb is climb when more than 300 ft above the last altitude, maintain within
                // 300 ft, and descend otherwise. ClimbingTo also tells Monitor which side to
                // watch.
                State.ClimbingTo = level > State.LastAltitude + 300;
                State.BustSince = null;
                State.BustNoted = false;
                var words = AtcWords.Altitude(level, ArrivalTransitionFt);
                var verb = State.ClimbingTo ? "climb" : Math.Abs(level - State.LastAltitude) <= 300 ? "maintain" : "descend";
                var instruction = !State.Via ? verb + " " + words
                    : Faa ? "descend via the " + Spell(Star!) + " arrival, except maintain " + words
                    : "descend via STAR to " + words;
                // QNH is optional; without one from the METAR the pressure is left out of both the
                // words and the readback check.
                var qnh = Runways.PressureOf(ArrivalMetar);
                var expect = vectors ? "expect vectors for " + ApproachKind + " approach" : "expect " + ApproachKind + " approach";
                Expect(calls, new($"{Callsign}, {station}, {instruction}, {(qnh == null ? "" : AtcWords.Pressure(qnh) + ", ")}{expect} {AtcWords.Runway(State.ArrivalRunway)}.",
                    Altitude: level, Qnh: qnh?.hPa), "");
                break;
            }
            case Station.ArrivalTower:
                Landing(calls);
                break;
            case Station.ArrivalGround:
            {
                // The stand lookup needs simulator data for the arrival, and its index is kept for
                // MapRoute. After "done" ends the flight once the readback is accepted.
                var stand = SimArrival is { } field ? Taxi.ToStand(field, State.LastLat, State.LastLon, true) : null;
                State.StandIndex = stand?.Index;
                var route = stand is { } found
                    ? "taxi to " + found.Stand + (found.Route.Count > 0 ? " via " + Via(found.Route) : "")
                    : "taxi to your stand";
                Expect(calls, new($"{Callsign}, {station}, {route}. Welcome to {AtcWords.Place(Arrival.Name)}.", SayReadback: true), "done");
                break;
            }
            default:
                // Delivery, ground and tower reaching a check-in get a plain acknowledgement.
                calls.Add(Say(Callsign + ", " + station + ", roger."));
                break;
        }
    }

    private void Landing(List<AtcCall> calls)
    {
        // CheckedIn is set because the landing call is tower's reply to the check-in. With the
        // runway busy the hold is said once, and Separate calls Landing again on later ticks until
        // the runway clears or the flight is within 1.2 nm.
        State.CheckedIn = true;
        if (RunwayBusy(Arrival, State.ArrivalRunway) is { } busy)
        {
            if (!State.LandingHeld)
            {
                State.LandingHeld = true;
                Expect(calls, new($"{Callsign}, {StationName(Station.ArrivalTower)}, continue approach, {busy}, expect late landing clearance.",
                    SayReadback: true), "");
            }
            return;
        }
        State.LandingHeld = false;
        State.LandingCleared = true;
        var wind = AtcWords.Wind(Runways.WindOf(ArrivalMetar));
        Expect(calls, new($"{Callsign}, {StationName(Station.ArrivalTower)}, {AtcWords.Runway(State.ArrivalRunway)}, {(wind.Length > 0 ? wind + ", " : "")}cleared to land.",
            State.ArrivalRunway, Land: true), "");
    }

    private void LevelChange(List<AtcCall> calls, int feet, string prefix)
    {
        var transition = State.Station is Station.Approach or Station.ArrivalTower ? ArrivalTransitionFt : TransitionFt;
        // Equal altitude counts as a climb. Via is dropped, so Follow stops checking the
        // procedure's restrictions after an explicit level.
        var verb = feet >= State.LastAltitude ? "climb" : "descend";
        State.ClearedAltitude = feet;
        State.ClimbingTo = feet >= State.LastAltitude;
        State.BustSince = null;
        State.BustNoted = false;
        State.Via = false;
        Expect(calls, new($"{Callsign}, {prefix}{verb} {AtcWords.Altitude(feet, transition)}.", Altitude: feet), "");
    }

    /// <summary>The top altitude of the SID for the departure runway, when the simulator has the procedure.</summary>
    public int? SidTop()
    {
        var sid = SimFrom?.Departure(Sid);
        if (sid == null) return null;
        // Legs with AltDesc 1, 3 or 4 and an altitude, each counted at its larger bound. Tops
        // outside 2000–25000 are rejected, and the rest rounds to the hundred with halves to even.
        // GiveClearance uses the result as the initial altitude.
        var levels = sid.LegsFor(State.Runway, null)
            .Where(l => l.AltDesc is 1 or 3 or 4 && l.HasAltitude)
            .Select(l => Math.Max(l.Alt1Ft, l.Alt2Ft)).ToList();
        if (levels.Count == 0) return null;
        var top = levels.Max();
        if (top < 2000 || top > 25000) return null;
        return (int)Math.Round(top / 100d) * 100;
    }

    /// <summary>The STAR named last in the flight's route, or null when the filing carries none.</summary>
    public string? Star
    {
        get
        {
            var last = _setup.Route.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
            // The last token with the procedure-name pattern, unless it equals the SID. A route
            // that is only a SID therefore gives no STAR.
            return Regex.IsMatch(last, @"^[A-Z]{2,6}\d[A-Z]?$") && last != Sid ? last : null;
        }
    }

    /// <summary>
    /// Without a frequency the station is named alone.
    /// </summary>
    private string Contact(Station station, string? frequency) => frequency != null
        ? "contact " + StationName(station) + " on " + AtcWords.Frequency(frequency)
        : "contact " + StationName(station);

    private string? FrequencyFor(Station station)
    {
        var from = _setup.From;
        var to = _setup.To;
        // For each station the simulator's data wins, then the airport info, then MadeUp.
        // Departure falls back to an approach frequency, and centre looks at both airports before
        // one is made up.
        return station switch
        {
            Station.Delivery => SimFrom?.FrequencyOf([SimFrequency.Clearance]) ?? from.Frequency("delivery") ?? MadeUp(SimFrom, from, "delivery"),
            Station.Ground => SimFrom?.FrequencyOf([SimFrequency.Ground]) ?? from.Frequency("ground") ?? MadeUp(SimFrom, from, "ground"),
            Station.Tower => SimFrom?.FrequencyOf([SimFrequency.Tower]) ?? from.Frequency("tower") ?? MadeUp(SimFrom, from, "tower"),
            Station.Departure => SimFrom?.FrequencyOf([SimFrequency.Departure, SimFrequency.Approach]) ?? from.Frequency("departure") ?? from.Frequency("approach") ?? MadeUp(SimFrom, from, "departure"),
            Station.Centre => SimFrom?.FrequencyOf([SimFrequency.Centre]) ?? SimArrival?.FrequencyOf([SimFrequency.Centre]) ?? from.Frequency("centre") ?? to.Frequency("centre") ?? MadeUp(SimFrom, from, "centre"),
            Station.Approach => SimArrival?.FrequencyOf([SimFrequency.Approach]) ?? to.Frequency("approach") ?? MadeUp(SimArrival, to, "approach"),
            Station.ArrivalTower => SimArrival?.FrequencyOf([SimFrequency.Tower]) ?? to.Frequency("tower") ?? MadeUp(SimArrival, to, "tower"),
            Station.ArrivalGround => SimArrival?.FrequencyOf([SimFrequency.Ground]) ?? to.Frequency("ground") ?? MadeUp(SimArrival, to, "ground"),
            _ => null
        };
    }

    /// <summary>
    /// Same order as FrequencyFor: simulator data, airport info, then a made-up frequency.
    /// </summary>
    public string? AtisFrequency(bool arrival) => arrival
        ? SimArrival?.FrequencyOf([SimFrequency.Atis]) ?? Arrival.Frequency("atis") ?? MadeUp(SimArrival, Arrival, "atis")
        : SimFrom?.FrequencyOf([SimFrequency.Atis]) ?? _setup.From.Frequency("atis") ?? MadeUp(SimFrom, _setup.From, "atis");

    /// <summary>The airport the map shows: the departure one until airborne, then the arrival one.</summary>
    public SimAirport? MapAirport => State.Step < AtcStep.Airborne ? SimFrom : SimArrival;

    /// <summary>The taxi route to draw on the map from where the aircraft is.</summary>
    public List<(double, double)> MapRoute(double lat, double lon)
    {
        var airport = MapAirport;
        // Nothing without a map airport or a position. Before the take-off clearance the route
        // leads to the departure runway. Once airborne it leads to the stand, but only after
        // arrival ground has found one; in between there is no route.
        if (airport == null || lat == 0 && lon == 0) return new();
        if (State.Step < AtcStep.TakeoffCleared)
        {
            if (State.Runway.Length == 0) return new();
            return Taxi.RouteShape(airport, lat, lon, State.Runway, null);
        }
        if (State.Step >= AtcStep.Airborne && State.StandIndex is { } stand)
            return Taxi.RouteShape(airport, lat, lon, null, stand);
        return new();
    }

    public bool AtisForArrival => State.Step >= AtcStep.Airborne;

    public string AtisText(DateTimeOffset at)
    {
        // Departure ATIS until airborne. The arrival ATIS uses the runway already chosen or works
        // one out from the arrival METAR, and names the approach type only when there is a runway.
        if (!AtisForArrival)
            return Atis.Text(AtcWords.Place(_setup.From.Name), _setup.FromMetar, State.Runway.Length > 0 ? State.Runway : null, at, false, null);
        var runway = State.ArrivalRunway.Length > 0 ? State.ArrivalRunway : Runways.InUse(Arrival, Runways.WindOf(ArrivalMetar), _setup.MinRunwayFt)?.Name;
        var approach = runway != null ? SimArrival?.ApproachFor(runway)?.Kind ?? "ILS" : null;
        return Atis.Text(AtcWords.Place(Arrival.Name), ArrivalMetar, runway, at, true, approach);
    }

    /// <summary>
    /// A stable, plausible frequency for a station the data has none for, taken from the airport's ident and the kind
    /// of station. Only for airports that have some frequency data at all.
    /// </summary>
    private static string? MadeUp(SimAirport? sim, AirportInfo airport, string kind)
    {
        // Null when there is no frequency data from either source, so a station can end up with no
        // frequency at all.
        if (sim == null && airport.Frequencies == null) return null;
        var (start, steps) = kind switch
        {
            "delivery" => (121.6, 16),
            "ground" => (121.6, 16),
            "tower" => (118.0, 80),
            "atis" => (126.0, 160),
            "approach" or "departure" => (119.0, 280),
            _ => (124.0, 440)
        };
        // A string hash of ident plus kind. Int arithmetic wraps in the default unchecked context,
        // and the uint cast keeps the remainder non-negative. The result is start + (hash mod
        // steps) × 0.025: tower falls within 118.000–119.975, and delivery and ground within
        // 121.600–121.975.
        var hash = 17;
        foreach (var c in airport.Ident + kind) hash = hash * 31 + c;
        return (start + (int)((uint)hash % (uint)steps) * 0.025).ToString("0.000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Taxi names beginning with "runway " are read as crossings.
    /// </summary>
    private string Via(List<string> names) =>
        string.Join(", ", names.Select(n => n.StartsWith("runway ", StringComparison.Ordinal) ? "cross " + Taxi.Spoken(n) : Taxi.Spoken(n)));

    private void GiveClearance(List<AtcCall> calls)
    {
        // The step becomes Cleared before the readback, and After "cleared" then moves the flight
        // to ground.
        State.Step = AtcStep.Cleared;
        // A usable SID top replaces the constructor's initial altitude and stays in State, where
        // Repeat reads it.
        if (SidTop() is { } top) State.InitialAltitude = top;
        State.Station = Station.Delivery;
        var to = AtcWords.Place(Arrival.Name);
        var route = Sid is { } sid ? "via the " + Spell(sid) + " departure" : "via the flight planned route";
        var runway = State.Runway.Length > 0 ? ", " + AtcWords.Runway(State.Runway) : "";
        var climb = Faa
            ? $"climb and maintain {AtcWords.Altitude(State.InitialAltitude, TransitionFt)}, expect {AtcWords.Altitude(_setup.CruiseFt, TransitionFt)} one zero minutes after departure"
            : "climb " + AtcWords.Altitude(State.InitialAltitude, TransitionFt);
        var qnh = AtcWords.Pressure(Runways.PressureOf(_setup.FromMetar));
        var text = $"{Callsign}, {StationName(Station.Delivery)}, cleared to {to} {route}{runway}, {climb}, {AtcWords.Squawk(State.Squawk)}"
            + (qnh.Length > 0 ? ", " + qnh + "." : ".");
        // The runway is left out of the readback check when none is in use.
        Expect(calls, new(text, State.Runway.Length > 0 ? State.Runway : null, State.InitialAltitude, Squawk: State.Squawk), "cleared");
    }

    private void NoClearance(List<AtcCall> calls)
    {
        calls.Add(Say(Callsign + ", I have no clearance for you yet. Contact " + StationName(Station.Delivery) + " first."));
    }

    /// <summary>
    /// Said when a clearance is requested again after being given; it repeats the route, level and
    /// squawk.
    /// </summary>
    private string Repeat() =>
        $"Cleared {(Sid is { } sid ? "via the " + Spell(sid) + " departure" : "as filed")}, {AtcWords.Altitude(State.InitialAltitude, TransitionFt)}, {AtcWords.Squawk(State.Squawk)}.";

    /// <summary>A procedure's name as spoken: the name, the digits one by one and the letter in the alphabet.</summary>
    private static string Spell(string procedure)
    {
        // Splits e.g. ABCDE1F into ABCDE, 1 and F. The digits are read by AtcWords.Digits, and a
        // single trailing letter becomes the capitalised Understand.Alphabet entry at its position
        // counted from A. A tail of any other length is dropped.
        var name = new string(procedure.TakeWhile(char.IsLetter).ToArray());
        var rest = procedure[name.Length..];
        var digits = new string(rest.TakeWhile(char.IsDigit).ToArray());
        var letter = rest[digits.Length..];
        return name + " " + AtcWords.Digits(digits) + (letter.Length == 1 ? " " + Capitalised(Understand.Alphabet[char.ToUpperInvariant(letter[0]) - 'A']) : "");
    }

    private static string Capitalised(string word) => char.ToUpperInvariant(word[0]) + word[1..];

    /// <summary>The part of an instruction the pilot got wrong, as the controller repeats it.</summary>
    private string Value(Instruction said, string? what) => what switch
    {
        "runway" => AtcWords.Runway(said.Runway),
        "squawk" => AtcWords.Squawk(said.Squawk),
        "altitude" or "level" => AtcWords.Altitude(said.Altitude!.Value, TransitionFt),
        "heading" => AtcWords.Heading(said.Heading!.Value),
        "speed" => "speed " + AtcWords.Digits(said.Speed!.Value.ToString(CultureInfo.InvariantCulture)) + " knots",
        "frequency" => AtcWords.Frequency(said.Frequency),
        _ => said.Spoken
    };

    /// <summary>Says an instruction and waits on the pilot's readback before doing what comes after it.</summary>
    private void Expect(List<AtcCall> calls, Instruction instruction, string after)
    {
        // For hand-offs HandedAt is cleared, so the 60 s and 90 s prompts wait until Handover sets
        // it after the readback. A new instruction replaces any pending one and restarts the
        // attempt count.
        if (after is "departure" or "centre" or "approach" or "tower" or "ground") State.HandedAt = null;
        State.Pending = instruction;
        State.After = after;
        State.Attempt = 1;
        calls.Add(new(State.Station, instruction.Spoken, instruction, null));
    }

    /// <summary>
    /// Plain speech from the current station, with no instruction and no event.
    /// </summary>
    private AtcCall Say(string text) => new(State.Station, text, null, null);

    /// <summary>
    /// Normalises the bearing to 0–360 and picks the nearest of eight points. For example, 100°
    /// gives east, and 350° gives north because 7.8 rounds to 8, which wraps to 0.
    /// </summary>
    private static string CompassOf(double bearing) => Compass[(int)Math.Round((bearing % 360 + 360) % 360 / 45) % 8];

    private static string Miles(double nm)
    {
        // Rounded to whole miles, with a singular form for one.
        var miles = (int)Math.Round(nm);
        return miles == 1 ? "one mile" : $"{miles} miles";
    }

    private static int Round5(double heading)
    {
        // Normalised and rounded to 5°, with 0 read as 360: 358 gives 360, and 2 rounds to 0,
        // which also becomes 360.
        var rounded = (int)(Math.Round((heading % 360 + 360) % 360 / 5) * 5);
        return rounded == 0 ? 360 : rounded;
    }

    /// <summary>The magnetic heading from the aircraft to an airport, on a five.</summary>
    private int HeadingTo(AirportInfo airport)
    {
        // The variation of the airport's runway course is subtracted from the great-circle bearing
        // to give the magnetic heading; without a runway the variation is 0. The runway is picked
        // with no wind and no length limit.
        var bearing = Geo.Bearing(State.LastLat, State.LastLon, airport.Latitude, airport.Longitude);
        var runway = Runways.InUse(airport, null, 0)?.Name ?? "";
        var variation = runway.Length > 0 && FinalCourse.For(runway, null, airport) is { } final ? final.Variation : 0;
        return Round5(bearing - variation);
    }

    private string Turn(int heading)
    {
        // Without a known heading, or under 10° of turn, the word is "fly".
        if (State.LastHeading is not { } current) return "fly";
        var turn = Geo.Turn(current, heading);
        if (Math.Abs(turn) < 10) return "fly";
        return turn > 0 ? "turn right" : "turn left";
    }

    /// <summary>Returns, continues, holds and resumes asked for in the air.</summary>
    private bool Manage(Heard heard, Intent want, List<AtcCall> calls)
    {
        // Only airborne requests are handled; a false return sends the caller to its "say again".
        if (State.Step < AtcStep.Airborne) return false;
        switch (want)
        {
            case Intent.RequestReturn:
                // A return is a divert to the origin with its METAR.
                calls.AddRange(Divert(_setup.From, _setup.FromMetar, "returning to"));
                return true;
            case Intent.ContinueToDestination:
                // Continuing while diverted sends the flight back to the planned destination
                // through Divert, which clears DivertTo. Otherwise it only ends a hold.
                if (State.DivertTo != null)
                {
                    calls.AddRange(Divert(_setup.To, _setup.ToMetar, "continuing to"));
                }
                else
                {
                    State.Holding = false;
                    calls.Add(Say(Callsign + ", roger, continue as planned to " + AtcWords.Place(_setup.To.Name) + ". Advise if you need anything further."));
                }
                return true;
            case Intent.RequestHolding:
                Hold(calls);
                return true;
            case Intent.ReadyToContinue:
                // Leaving a hold restarts the approach on vectors, with a heading to the arrival;
                // without a hold it is just acknowledged.
                if (State.Holding)
                {
                    State.Holding = false;
                    var heading = HeadingTo(Arrival);
                    State.VectorHeading = heading;
                    State.VectorLeg = VectorLeg.None;
                    State.VectorsWanted = true;
                    Expect(calls, new($"{Callsign}, roger, {Turn(heading)} {AtcWords.Heading(heading)}, vectors for {ApproachKind} approach {AtcWords.Runway(State.ArrivalRunway)} at {AtcWords.Place(Arrival.Name)}.",
                        Heading: heading), "");
                    return true;
                }
                calls.Add(Say(Callsign + ", roger."));
                return true;
            default:
                return false;
        }
    }

    /// <summary>Sends the flight to another airport, or back to its destination, with a heading and a level.</summary>
    public List<AtcCall> Divert(AirportInfo airport, string metar, string doing = "diverting to")
    {
        var said = new List<AtcCall>();
        // Diverting to the planned destination clears DivertTo, so Arrival and its METAR go back
        // to the planned ones. The list of offered airports is emptied.
        State.DivertTo = airport.Ident == _setup.To.Ident ? null : airport;
        State.DivertMetar = metar;
        State.Offered = new();
        State.Holding = false;
        // The runway comes from the wind, or from the first runway's first end when none
        // qualifies, e.g. "09/27" gives "09".
        State.ArrivalRunway = Runways.InUse(Arrival, Runways.WindOf(ArrivalMetar), _setup.MinRunwayFt)?.Name
            ?? Arrival.Runways.FirstOrDefault()?.Name.Split('/')[0] ?? "";
        State.ApproachCleared = false;
        State.LandingCleared = false;
        State.LandingHeld = false;
        State.SpeedStage = 0;
        State.VectorsWanted = true;
        State.VectorLeg = VectorLeg.None;
        // DescentGiven stops centre's own descent and MinutesToDescent. ProcKind 3 ends procedure
        // following, so the divert is flown on vectors.
        State.DescentGiven = true;
        State.Via = false;
        State.ProcKind = 3;
        var heading = HeadingTo(Arrival);
        State.VectorHeading = heading;
        var distance = Geo.Distance(State.LastLat, State.LastLon, Arrival.Latitude, Arrival.Longitude);
        // Target is field elevation plus 1000 ft per 3 nm to run, to the thousand, no higher than
        // the present altitude and no lower than ApproachAltitude. Example: 60 nm to a 100 ft
        // field at 35000 gives 20100, rounded to 20000; that is below 34500, so descend 20000.
        // When the target is within 500 ft of the present altitude, the current cleared level is
        // kept.
        var level = (int)Math.Max(ApproachAltitude, Math.Min(State.LastAltitude, Math.Round((Arrival.ElevationFt + distance / 3 * 1000) / 1000) * 1000));
        var transition = ArrivalTransitionFt;
        string altitude;
        if (level < State.LastAltitude - 500)
        {
            State.ClearedAltitude = level;
            State.ClimbingTo = false;
            altitude = ", descend " + AtcWords.Altitude(level, transition);
        }
        else
        {
            level = State.ClearedAltitude > 0 ? State.ClearedAltitude : (int)Math.Round(State.LastAltitude / 1000d) * 1000;
            State.ClearedAltitude = level;
            altitude = ", maintain " + AtcWords.Altitude(level, transition);
        }
        State.BustSince = null;
        State.BustNoted = false;
        var place = AtcWords.Place(Arrival.Name);
        var expect = State.ArrivalRunway.Length > 0 ? ", expect " + ApproachKind + " approach " + AtcWords.Runway(State.ArrivalRunway) : "";
        Expect(said, new($"{Callsign}, roger, {doing} {place}, {Turn(heading)} {AtcWords.Heading(heading)}{altitude}{expect}. {Miles(distance)} to run.",
            null, level, heading), "");
        // An event naming the new arrival's ident, for the caller to act on.
        said.Add(new(State.Station, "", null, "atc_divert " + Arrival.Ident));
        return said;
    }

    /// <summary>Reads out up to three nearby airports to choose from.</summary>
    public List<AtcCall> Offer(IReadOnlyList<NearAirport> airports)
    {
        var said = new List<AtcCall>();
        // At most the first three, in the order the caller gave them.
        var nearest = airports.Take(3).ToList();
        if (nearest.Count == 0)
        {
            said.Add(Say(Callsign + ", no suitable airports found nearby. Say intentions."));
            return said;
        }
        // The offered idents are kept in State.Offered until Divert empties them.
        State.Offered = nearest.Select(a => a.Ident).ToList();
        var described = nearest.Select(a => $"{AtcWords.Place(a.Name)}, {Miles(a.DistanceNm)} {CompassOf(Geo.Bearing(State.LastLat, State.LastLon, a.Latitude, a.Longitude))}");
        said.Add(Say(Callsign + ", suitable airports are " + string.Join("; ", described) + ". Say which you'd like."));
        return said;
    }

    /// <summary>
    /// Echoes the name that was not found, or asks for the airport again when nothing was
    /// understood.
    /// </summary>
    public List<AtcCall> UnknownAirport(string? said) =>
    [
        Say(said is { Length: > 0 }
            ? Callsign + ", unable to find " + said + ". Say again the airport, or its four letter code."
            : Callsign + ", say again the airport you'd like.")
    ];

    private void Hold(List<AtcCall> calls)
    {
        // Holds at the cleared level, or at the present one to the thousand. ApproachCleared and
        // the vector leg are reset, so ReadyToContinue starts the approach again.
        State.Holding = true;
        State.VectorHeading = 0;
        State.VectorLeg = VectorLeg.None;
        State.ApproachCleared = false;
        var level = State.ClearedAltitude > 0 ? State.ClearedAltitude : (int)Math.Round(State.LastAltitude / 1000d) * 1000;
        State.ClearedAltitude = level;
        var transition = State.Station is Station.Approach or Station.ArrivalTower ? ArrivalTransitionFt : TransitionFt;
        Expect(calls, new(Callsign + ", roger, hold at present position, left turns, maintain " + AtcWords.Altitude(level, transition) + ". Advise when ready to continue.",
            Altitude: level), "");
    }

    /// <summary>What the controllers say, or do, when one of the flight's events comes about.</summary>
    public List<AtcCall> Happening(string area, string stage, long now)
    {
        var said = new List<AtcCall>();
        var arrival = AtcWords.Place(Arrival.Name);
        var departure = AtcWords.Place(_setup.From.Name);
        var station = StationName(State.Station);
        // Only the listed area and stage pairs do anything; any other pair says nothing.
        switch (area, stage)
        {
            case ("wildlife", "hint"):
                said.Add(Say(State.Step >= AtcStep.Airborne
                    ? $"All stations, {station}, bird activity reported on the approach to {arrival}."
                    : $"All stations, {station}, bird activity reported in the vicinity of {departure}."));
                break;
            case ("weather", "hint"):
                said.Add(Say("All stations, " + station + ", pilots are reporting moderate turbulence and isolated thunderstorms in the area."));
                break;
            case ("airport", "hint"):
                said.Add(Say($"All stations, {station}, expect delays into {arrival}, traffic is heavy."));
                break;
            case ("airport", "occurrence"):
                // Only marks the runway. Separate sends a cleared arrival around within 2 nm and
                // then clears the mark.
                State.RunwayBlocked = true;
                break;
            case ("airport", "matters"):
                said.Add(Say($"All stations, {station}, {arrival} is closed, a disabled aircraft is blocking the runway. {Callsign}, advise your intentions."));
                break;
            case ("radio", "occurrence"):
                // The mute lasts 30 s here and 180 s below, and Muted(now) reports it.
                State.MutedUntil = now + 30;
                break;
            case ("radio", "matters"):
                State.MutedUntil = now + 180;
                break;
        }
        return said;
    }

    public bool Muted(long now) => State.MutedUntil > now;

    /// <summary>
    /// The other aircraft around: the feed's traffic, with the simulator's AI added where it is not the same aircraft
    /// as one of the feed's.
    /// </summary>
    public List<TrafficInfo> Traffic
    {
        get
        {
            // Without simulator AI the feed list itself is returned.
            if (SimTraffic.Count == 0) return _feed;
            var all = new List<TrafficInfo>();
            all.AddRange(_feed);
            // An AI aircraft within 0.5 nm and 400 ft of a feed aircraft counts as the same one
            // and is left out.
            all.AddRange(SimTraffic.Where(a => !_feed.Any(v => Geo.Distance(v.Lat, v.Lon, a.Lat, a.Lon) < 0.5 && Math.Abs(v.AltFt - a.AltFt) < 400)));
            return all;
        }
        set => _feed = value;
    }

    /// <summary>
    /// This flight's id among the traffic. It breaks ties in the arrival sequence and the departure
    /// queue.
    /// </summary>
    public int FlightId { get; set; }

    private void Takeoff(List<AtcCall> calls)
    {
        // "takeoff" matches no case in Next; Tick moves the step on to Airborne once the flight is
        // climbing.
        State.Step = AtcStep.TakeoffCleared;
        var wind = AtcWords.Wind(Runways.WindOf(_setup.FromMetar));
        Expect(calls, new($"{Callsign}, {StationName(Station.Tower)}, {AtcWords.Runway(State.Runway)}, {(wind.Length > 0 ? wind + ", " : "")}cleared for take-off.",
            State.Runway, Takeoff: true), "takeoff");
    }

    /// <summary>
    /// Whatever already holds this airport's runway: an arrival on short final, an aircraft rolling on it, or a
    /// departure just off it. Traffic on another runway of the airport does not count.
    /// </summary>
    private string? RunwayBusy(AirportInfo airport, string runway)
    {
        foreach (var t in Traffic)
        {
            var from = Geo.Distance(t.Lat, t.Lon, airport.Latitude, airport.Longitude);
            // Traffic is skipped only when both it and this flight name a runway and the two
            // differ.
            if (t.Runway.Length > 0 && runway.Length > 0 && t.Runway != runway) continue;
            // Landing or departing comes from the traffic's airports. For AI traffic without them,
            // it comes from a vertical speed beyond 300 fpm.
            var landing = t.To == airport.Ident || (t.Ai && t.To.Length == 0 && t.VerticalFpm < -300);
            var departing = t.From == airport.Ident || (t.Ai && t.From.Length == 0 && t.VerticalFpm > 300);
            // With a 500 ft field: an airborne arrival 4 nm out at 2500 ft is "traffic on final"
            // (under 3000). Anything on the ground within 2 nm above 35 kt is "traffic on the
            // runway", whatever its airport. A departure within 3 nm below 2000 ft is "traffic
            // departing". The first match in Traffic order wins.
            if (!t.OnGround && landing && from < 6 && t.AltFt < airport.ElevationFt + 2500) return "traffic on final";
            if (t.OnGround && from < 2 && t.GsKt > 35) return "traffic on the runway";
            if (!t.OnGround && departing && from < 3 && t.AltFt < airport.ElevationFt + 1500) return "traffic departing";
        }
        return null;
    }

    /// <summary>
    /// Keeps this flight apart from the other traffic while departure, centre or approach has it: sends it around when
    /// the runway turns out to be blocked, sequences it on approach, turns it away from an aircraft it is about to come
    /// too close to and calls nearby traffic.
    /// </summary>
    private bool Separate(SimSample s, double distance, long now, List<AtcCall> said)
    {
        if (State.Emergency || s.OnGround) return false;
        // A blocked runway is acted on only for a cleared arrival within 2 nm, and the flag is
        // cleared when it is.
        if (State.RunwayBlocked && State.Station == Station.ArrivalTower && State.LandingCleared && distance <= 2)
        {
            State.RunwayBlocked = false;
            GoAround(said, "debris reported on the runway");
            return true;
        }
        // A held landing is tried again each tick: it is cleared once the runway frees, and the
        // flight is sent around inside 1.2 nm.
        if (State.Station == Station.ArrivalTower && State.LandingHeld && !State.LandingCleared)
        {
            if (RunwayBusy(Arrival, State.ArrivalRunway) == null) { Landing(said); return true; }
            if (distance <= 1.2) { GoAround(said, "traffic on the runway"); return true; }
            return false;
        }
        // From here on only departure, centre and approach separate traffic, and not once a
        // landing clearance is given.
        if (State.LandingCleared || State.Station is not (Station.Departure or Station.Centre or Station.Approach)) return false;

        if (State.Station == Station.Approach && Sequence(s, distance, now, said)) return true;

        // After avoiding action the flight is told when it is clear of the other aircraft.
        if (State.AvoidingFrom != 0)
        {
            // The avoidance ends when the other aircraft is gone from the traffic, or is over 6 nm
            // away with a predicted closest point over 5 nm. Until then no other traffic is
            // considered.
            var other = Traffic.FirstOrDefault(t => t.FlightId == State.AvoidingFrom);
            if (other == null || (Geo.Distance(s.Lat, s.Lon, other.Lat, other.Lon) > 6 && Closest(s, other).miles > 5))
            {
                State.AvoidingFrom = 0;
                // With vectors under way the flight keeps them and the leg is reset, so Vector
                // gives a fresh one. Otherwise the flight resumes its own navigation.
                if (State.VectorLeg != VectorLeg.None && !State.ApproachCleared)
                {
                    State.VectorLeg = VectorLeg.None;
                    said.Add(Say(Callsign + ", clear of traffic."));
                }
                else
                {
                    said.Add(Say(Callsign + ", clear of traffic, resume own navigation."));
                }
                return true;
            }
            return false;
        }

        foreach (var other in Traffic.Where(t => !t.OnGround))
        {
            var from = Geo.Distance(s.Lat, s.Lon, other.Lat, other.Lon);
            var vertical = Math.Abs(other.AltFt - s.AltFt);

            // Arrivals close together near the same field are the sequence's business, not a conflict.
            if (other.To == Arrival.Ident && distance < 15 && from < 12) continue;

            // Closest predicts the minimum distance over the next 120 s and when it comes.
            var (closest, after) = Closest(s, other);

            // Within five miles and a thousand feet inside ninety seconds: avoiding action.
            if (vertical < 1000 && closest < 5 && after <= 90 && from < 15)
            {
                // AvoidingFrom blocks further traffic handling until the flight is clear. The
                // aircraft is also marked as called, so no plain traffic call follows for it.
                State.AvoidingFrom = other.FlightId;
                if (!State.TrafficCalled.Contains(other.FlightId)) State.TrafficCalled.Add(other.FlightId);
                var bearing = Geo.Bearing(s.Lat, s.Lon, other.Lat, other.Lon);
                // Turns away from the other aircraft: right when it is left of the nose or less
                // than 5° right of it, left otherwise.
                var right = Geo.Turn(s.Heading, bearing) < 5;
                // Heading ±40°, normalised and rounded to 5°, with 0 read as 360. Heading 352
                // turning right gives 32, rounded to 30; heading 10 turning left gives 330.
                var turned = ((int)(Math.Round((((s.Heading + (right ? 40 : -40)) % 360) + 360) % 360 / 5) * 5) % 360 + 360) % 360;
                turned = turned == 0 ? 360 : turned;
                Expect(said, new($"{Callsign}, avoiding action, turn {(right ? "right" : "left")} {AtcWords.Heading(turned)}, {Describe(s, other, from)}.",
                    Heading: turned), "");
                return true;
            }

            // AI traffic within 15 nm of either airport gets no traffic call. Other traffic is
            // called once, within 12 nm and 2000 ft, when predicted to close by more than 1 nm.
            var presenting = Geo.Distance(s.Lat, s.Lon, _setup.From.Latitude, _setup.From.Longitude) < 15 || distance < 15;
            if (!(other.Ai && presenting) && vertical < 2000 && from < 12 && closest < from - 1 && !State.TrafficCalled.Contains(other.FlightId))
            {
                State.TrafficCalled.Add(other.FlightId);
                said.Add(Say(Callsign + ", " + Describe(s, other, from) + "."));
                return true;
            }
        }
        return false;
    }

    /// <summary>How far this aircraft is along the final approach track rather than as the crow flies.</summary>
    public static double TrackMiles(FinalCourse? final, AirportInfo airport, double lat, double lon)
    {
        // Without a final course this is the straight distance. Inside a wedge along the final,
        // with an offset of at most 1.5 nm or 15% of the distance out, the distance along the
        // final counts; e.g. 8 nm out and 1 nm off gives 8. Outside it, the result is the distance
        // to final.Point(11, 0) plus 11.
        if (final == null) return Geo.Distance(lat, lon, airport.Latitude, airport.Longitude);
        var (d, off) = final.Relative(lat, lon);
        if (d > 0 && Math.Abs(off) <= Math.Max(1.5, d * 0.15)) return d;
        var (outLat, outLon) = final.Point(11, 0);
        return Geo.Distance(lat, lon, outLat, outLon) + 11;
    }

    private List<(TrafficInfo t, double dist)> Arrivals()
    {
        var final = Final;
        // Airborne arrivals for this airport within 60 nm, on this runway or none named, sorted by
        // track miles and then by FlightId.
        return Traffic
            .Where(t => !t.OnGround && t.To == Arrival.Ident
                && (t.Runway.Length == 0 || t.Runway == State.ArrivalRunway)
                && Geo.Distance(t.Lat, t.Lon, Arrival.Latitude, Arrival.Longitude) < 60)
            .Select(t => (t, dist: TrackMiles(final, Arrival, t.Lat, t.Lon)))
            .OrderBy(x => x.dist).ThenBy(x => x.t.FlightId).ToList();
    }

    /// <summary>
    /// What this flight is to follow, how far behind it is and its number in the sequence. The leader, once chosen,
    /// is kept while it stays ahead, so that the order does not change back and forth between calls.
    /// </summary>
    public (TrafficInfo? leader, double behind, int total) Place(SimSample s)
    {
        // Example: this flight at 20 track miles, others at 12 and 17. Both are ahead, and the one
        // at 17 is the nearest ahead, so the leader is 3 miles ahead and this flight is number
        // three. Equal track miles are broken by the lower FlightId.
        var mine = TrackMiles(Final, Arrival, s.Lat, s.Lon);
        var all = Arrivals();
        var ahead = all.Where(a => a.dist < mine || (a.dist == mine && a.t.FlightId < FlightId)).ToList();
        if (State.SeqLeader != 0)
        {
            var kept = all.FirstOrDefault(a => a.t.FlightId == State.SeqLeader);
            // A leader already chosen is kept while it stays under 2 miles behind this flight, and
            // the number given is then at least two.
            if (kept.t != null && kept.dist < mine + 2)
                return (kept.t, mine - kept.dist, Math.Max(2, ahead.Count + 1));
        }
        if (ahead.Count == 0) { State.SeqLeader = 0; return (null, 0, 1); }
        var nearest = ahead[^1];
        State.SeqLeader = nearest.t.FlightId;
        return (nearest.t, mine - nearest.dist, ahead.Count + 1);
    }

    private bool TooClose(SimSample s, double distance)
    {
        if (State.Emergency) return false;
        var (leader, behind, _) = Place(s);
        // The threshold is a mile inside the spacing: under 7 miles behind beyond 20 nm, under 5
        // within.
        return leader != null && behind < (distance > 20 ? SpacingFar : SpacingNear) - 1;
    }

    /// <summary>
    /// Keeps an arrival behind the one ahead of it: an orbit when it has all but caught up, a speed reduction when it
    /// is too close, and its number in the sequence whenever that changes.
    /// </summary>
    private bool Sequence(SimSample s, double distance, long now, List<AtcCall> said)
    {
        var (leader, behind, count) = Place(s);
        // SeqNumber is updated on every call, even without a leader.
        State.SeqNumber = count;
        if (leader == null || State.LandingCleared) return false;
        var minimum = distance > 20 ? SpacingFar : SpacingNear;
        var close = behind < minimum;

        // Under three miles behind with room still to lose: an orbit, at most once every five minutes.
        if (behind < 3 && distance > 10 && !State.ApproachCleared)
        {
            if (State.SeqOrbitAt == null || now - State.SeqOrbitAt.Value > 300)
            {
                // SeqTold records the number spoken, so the plain number call below does not
                // repeat it.
                State.SeqOrbitAt = now;
                State.SeqTold = count;
                Expect(said, new($"{Callsign}, make a left three six zero for spacing, number {Number(count)}, {Named(leader)}ahead.", SayReadback: true),
                    "");
                return true;
            }
        }

        if (close)
        {
            // The further inside the spacing and the further out, the slower; a reduction is only ever made tighter.
            var speed = behind < minimum - 2 ? distance > 15 ? 180 : 160 : distance > 15 ? 210 : 180;
            if (State.SeqSpeed == 0 || speed < State.SeqSpeed)
            {
                State.SeqSpeed = speed;
                State.SeqTold = count;
                // Before approach clearance, a flight still on the STAR is put on vectors and Via
                // is dropped. On vectors before base, the call adds "expect extended downwind".
                if (!State.ApproachCleared && !UseVectors) { State.VectorsWanted = true; State.Via = false; }
                var extend = !State.ApproachCleared && UseVectors && State.VectorLeg is VectorLeg.None or VectorLeg.Downwind ? ", expect extended downwind" : "";
                Expect(said, new($"{Callsign}, reduce speed {AtcWords.Digits(speed.ToString(CultureInfo.InvariantCulture))} knots, number {Number(count)}, {Named(leader)}ahead{extend}.",
                    Speed: speed), "");
                return true;
            }
        }

        // A changed place in the sequence is announced once, with no speed change.
        if (State.SeqTold != count)
        {
            State.SeqTold = count;
            said.Add(Say($"{Callsign}, number {Number(count)}, {Named(leader)}ahead."));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Numbers beyond six are given as digits.
    /// </summary>
    private static string Number(int n) => n switch { 1 => "one", 2 => "two", 3 => "three", 4 => "four", 5 => "five", 6 => "six", _ => n.ToString(CultureInfo.InvariantCulture) };

    /// <summary>
    /// Another departure already waiting at the holding point of this runway and ahead of this flight: the one closer
    /// to the hold, or on a tie the lower flight id. After three minutes of waiting the queue no longer holds this flight.
    /// </summary>
    private string? DepartureAhead(long now)
    {
        // No queue without simulator data for the origin or a position, nor after 180 s of
        // waiting.
        if (SimFrom is not { } field || State.LastLat == 0) return null;
        if (State.WaitingSince is { } waiting && now - waiting > 180) return null;
        // A flight with no known distance to the hold sits at the back of the queue.
        var mine = Taxi.MetresToHold(field, State.LastLat, State.LastLon, State.Runway) ?? double.MaxValue;
        foreach (var t in Traffic.Where(t => t.OnGround && (t.From == _setup.From.Ident || (t.Ai && t.From.Length == 0))
            && t.GsKt < 5 && (t.Runway.Length == 0 || t.Runway == State.Runway)))
        {
            // Only stopped aircraft (under 5 kt) within 150 m of this runway's hold count.
            if (Taxi.MetresToHold(field, t.Lat, t.Lon, State.Runway) is not { } theirs || theirs >= 150) continue;
            // Example: this flight is 100 m from the hold and another is 60 m from it; 60 is under
            // 70, so the other is ahead. At 80 m, within 30 m of each other, the lower FlightId
            // goes first.
            if (theirs < mine - 30 || (Math.Abs(theirs - mine) <= 30 && t.FlightId < FlightId))
                return "number two for departure, " + Named(t).TrimEnd() + " ahead";
        }
        return null;
    }

    private void GoAround(List<AtcCall> said, string why)
    {
        // Resets the landing and approach state for a vectored approach again. After "approach"
        // hands the flight to approach once the readback is accepted.
        State.LandingCleared = false;
        State.LandingHeld = false;
        State.ApproachCleared = false;
        State.VectorsWanted = true;
        State.VectorLeg = VectorLeg.None;
        State.VectorHeading = 0;
        State.ClearedAltitude = ApproachAltitude;
        State.ClimbingTo = true;
        Expect(said, new($"{Callsign}, go around, I say again, go around, {why}, climb {AtcWords.Altitude(ApproachAltitude, ArrivalTransitionFt)}, fly runway heading.",
            Altitude: ApproachAltitude), "approach");
    }

    private string Describe(SimSample s, TrafficInfo t, double d)
    {
        // Clock position from the relative bearing in 30° steps, with 0 read as 12. For example,
        // 95° right gives three o'clock and 60° left gives ten o'clock.
        var clock = ((int)Math.Round((Geo.Turn(s.Heading, Geo.Bearing(s.Lat, s.Lon, t.Lat, t.Lon)) + 360) % 360 / 30) % 12);
        clock = clock == 0 ? 12 : clock;
        string[] hours = ["", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve"];
        var off = Geo.Turn(s.Heading, t.Heading);
        // Under 45° apart is same direction and over 135° is opposite; in between, the sign of the
        // heading difference gives the crossing side.
        var direction = Math.Abs(off) < 45 ? "same direction" : Math.Abs(off) > 135 ? "opposite direction" : off > 0 ? "crossing left to right" : "crossing right to left";
        var delta = t.AltFt - s.AltFt;
        // A difference under 300 ft is "same level". Otherwise it rounds to 500 ft with halves to
        // even and at least 500, e.g. 1250 gives 1000 and 1400 gives 1500. The transition passed
        // is 100000.
        var level = Math.Abs(delta) < 300 ? "same level" : AtcWords.Altitude(Math.Max(500, (int)Math.Round(Math.Abs(delta) / 500.0) * 500), 100000) + " " + (delta > 0 ? "above" : "below");
        return $"traffic, {hours[clock]} o'clock, {AtcWords.Digits(((int)Math.Max(1, Math.Round(d))).ToString(CultureInfo.InvariantCulture))} miles, {direction}, {level}"
               + $"{(Said(t)?.Length > 0 ? ", " + Said(t) : "")}";
    }

    /// <summary>How another flight is spoken in a traffic call: "traffic" and its callsign when it has one.</summary>
    private static string Named(TrafficInfo t) => Said(t) is { Length: > 0 } said ? "traffic " + said + " " : "traffic ";

    /// <summary>What this other flight calls itself: its spoken callsign, its flight read as a callsign, or nothing.</summary>
    private static string Said(TrafficInfo t) => t.Spoken ?? (t.Flight.Length > 0 ? AtcWords.Callsign(t.Flight) : "");

    /// <summary>How close two aircraft come if both keep their heading and speed, and in how many seconds.</summary>
    private static (double miles, int seconds) Closest(SimSample s, TrafficInfo t)
    {
        // The present distance is the starting best, at 0 seconds.
        var best = (miles: Geo.Distance(s.Lat, s.Lon, t.Lat, t.Lon), seconds: 0);
        // Dead reckoning every 10 s up to 120 s; the nearest sample wins, and 0 s means the
        // aircraft are already at their closest.
        for (int sec = 10; sec <= 120; sec += 10)
        {
            var (alat, alon) = Geo.Along(s.Lat, s.Lon, s.Heading, s.GroundSpeedKt * sec / 3600.0);
            var (blat, blon) = Geo.Along(t.Lat, t.Lon, t.Heading, t.GsKt * sec / 3600.0);
            var d = Geo.Distance(alat, alon, blat, blon);
            if (d < best.miles) best = (d, sec);
        }
        return best;
    }

    #region Background talk
    /// <summary>
    /// The simulator's AI aircraft around the field talk to the controllers out loud. One exchange at a time and at most
    /// every forty seconds, only while the pilot is tuned to the station and nothing is waiting on them, and each
    /// exchange once per aircraft.
    /// </summary>
    public AiExchange? Background(SimSample s, long now)
    {
        // Nothing while no simulator AI is known, something is pending, the pilot is off
        // frequency, less than 40 s have passed or the flight is done.
        if (SimTraffic.Count == 0 || State.Pending != null || !Tuned()
            || now - _aiLast < 40 || State.Station == Station.Done) return null;
        var onArrival = State.Step >= AtcStep.Airborne;
        var field = onArrival ? Arrival : _setup.From;
        var runway = onArrival ? State.ArrivalRunway : State.Runway;
        // No exchange until a runway is known for the field in question.
        if (runway.Length == 0) return null;
        var spoken = AtcWords.Runway(runway);
        foreach (var t in Traffic.Where(t => t.Ai && t.Spoken != null))
        {
            var said = t.Spoken!;
            var dist = Geo.Distance(t.Lat, t.Lon, field.Latitude, field.Longitude);
            var height = t.AltFt - field.ElevationFt;
            // Traffic with no known airport counts as both arriving and departing.
            var arriving = t.To.Length == 0 || t.To == field.Ident;
            var departing = t.From.Length == 0 || t.From == field.Ident;
            (string ask, string exchange, string logged)? line = State.Station switch
            {
                Station.Ground or Station.ArrivalGround when t.OnGround && dist < 3 && t.GsKt is >= 4 and <= 30 && departing
                    => ("taxi", $"{said}, taxi to holding point {spoken}.", $"Taxi holding point {spoken}, {said}."),
                Station.Tower or Station.ArrivalTower when t.OnGround && dist < 3 && t.GsKt >= 40 && departing && !_aiSaid.Contains($"{t.FlightId}:land")
                    => ("takeoff", $"{said}, {spoken}, cleared for take-off.", $"Cleared for take-off {spoken}, {said}."),
                Station.Tower or Station.ArrivalTower when !t.OnGround && dist < 8 && height < 3000 && t.VerticalFpm < -300 && arriving
                    => ("land", $"{said}, {spoken}, cleared to land.", $"Cleared to land {spoken}, {said}."),
                Station.Approach when !t.OnGround && dist is > 8 and < 35 && height > 3000 && t.VerticalFpm < -300 && arriving
                    => ("approach", $"{said}, descend {AtcWords.Altitude(ApproachAltitude, ArrivalTransitionFt)}, expect {ApproachKind} approach {spoken}.",
                        $"Descend {AtcWords.Altitude(ApproachAltitude, ArrivalTransitionFt)}, expect {ApproachKind} {spoken}, {said}."),
                Station.Departure when !t.OnGround && dist < 15 && height > 1500 && t.VerticalFpm > 300 && departing
                    => ("departure", $"{said}, identified, climb {AtcWords.Altitude(Math.Min(_setup.CruiseFt, Faa ? 17000 : 15000), TransitionFt)}.",
                        $"Climb {AtcWords.Altitude(Math.Min(_setup.CruiseFt, Faa ? 17000 : 15000), TransitionFt)}, {said}."),
                _ => null
            };
            // Aircraft that match no station rule are passed over.
            if (line is not ({ } ask, { } exchange, { } logged)) continue;
            // HashSet.Add returns false for a key already present, so each aircraft's exchange of
            // a kind is said once. The take-off rule also skips an aircraft that was cleared to
            // land here.
            if (!_aiSaid.Add($"{t.FlightId}:{ask}")) continue;
            // Only the first eligible aircraft speaks per call, and its time starts the 40 s gap.
            _aiLast = now;
            return new(State.Station, exchange, logged, t.FlightId);
        }
        return null;
    }
    #endregion

    /// <summary>
    /// Eight compass points from north clockwise, indexed by CompassOf.
    /// </summary>
    private static readonly string[] Compass = ["north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west"];
}
