/*
 * Runs a simulated cabin crew through one flight. Each sim sample passed to Feed advances a single
 * step machine held in CabinState, from waiting to board through service, landing and deboarding,
 * and returns the PA, interphone and event cues those changes produce. Timers are stored as
 * Unix-second deadlines in the state, so progress depends only on the sample times passed in.
 * Events, captain announcements and landing rates go through Heard, which fills the Lost and Won
 * ledgers behind Mood and adds passenger comments. Go and Announced let the captain shorten waits,
 * while Progress, Seated, Status and CaptainGo read the same state for display.
 */
namespace TorviRa.Core.Cabin;

/// <summary>
/// Keeps the cabin's account of the flight, from the sim alone.
/// </summary>
public sealed class CabinDirector(CabinFlight flight, CabinState state = null)
{
    /// <summary>
    /// When a state is passed in, the director carries on from it; otherwise it starts from a fresh
    /// CabinState.
    /// </summary>
    public CabinState State { get; } = state ?? new CabinState();
    /// <summary>
    /// The passenger list, seats and purser come from the flight's own fields, and every count
    /// below reads from this list.
    /// </summary>
    public CabinPeople People { get; } = new(flight.Flight, flight.Date, flight.Type, flight.Passengers, flight.Layout);
    public CabinFlight Flight { get; } = flight;
    /// <summary>
    /// Feed does nothing but record the GSX counts while this is false, so a flight with no
    /// passengers never leaves its starting step.
    /// </summary>
    public bool HasPassengers => People.Passengers.Count > 0;
    /// <summary>
    /// Set from outside. It decides whether GSX's boarding, departure and deboarding codes can
    /// drive the steps and whether Progress follows GSX's own passenger counts.
    /// </summary>
    public bool UseGsx { get; set; }
    /// <summary>
    /// Set from outside. Together with an emergency announcement, it triggers the emergency cabin
    /// call once the aircraft is airborne.
    /// </summary>
    public bool Emergency { get; set; }

    // Boarding hasn't begun until the start time is set.
    public bool WaitingToBoard => State.Step == CabinStep.Boarding && !State.StartedAt.HasValue;

    /// <summary>
    /// One minute per ten passengers, held between 10 and 40 minutes. For example, 180 passengers
    /// give 18 minutes, 50 give the floor of 10, and 500 give the cap of 40.
    /// </summary>
    public int BoardingMinutes => Math.Clamp(People.Passengers.Count / 10, 10, 40);

    /// <summary>
    /// Feeds a sample from the sim and returns what the cabin has to say about it, if anything.
    /// </summary>
    /// <remarks>
    /// An empty cue list means there is nothing to say.
    /// </remarks>
    public List<CabinCue> Feed(SimSample s, FlightPhase phase)
    {
        List<CabinCue> cues = [];
        // The GSX counts are copied before the early return below, so Progress and Seated can use
        // them even when Feed has nothing else to do.
        GsxPax = s.GsxPax;
        GsxBoardedPax = s.GsxBoardedPax;
        GsxDeboardedPax = s.GsxDeboardedPax;
        if (!HasPassengers || State.Step == CabinStep.Done)
            return cues;

        // Every deadline in the state is compared against this value, so the cabin advances on
        // sample time rather than wall-clock time.
        long now = s.At.ToUnixTimeSeconds();
        bool? belts = s.Seatbelts;
        // Every cue raised in this call is spoken in the purser's voice.
        string purser = People.Purser.Voice;

        // The aircraft counts as on its way once it is no longer at the departure gate (Preflight)
        // and still, or, with GSX, once GSX reports the departure under way.
        bool push = !(phase == FlightPhase.Preflight && !s.EngineRunning && s.GroundSpeedKt <= 2)
            || UseGsx && s.GsxDeparture is >= 4 and <= 6;
        // GSX boarding codes 4 to 5 count as boarding in progress, and code 6 as boarding
        // finished. Both need UseGsx.
        bool gsxBoarding = UseGsx && s.GsxBoarding is >= 4 and <= 5;
        bool boarded = UseGsx && s.GsxBoarding == 6;
        // A start time is set only once, so this block runs until boarding begins and is skipped
        // from then on.
        if (State.StartedAt == null)
        {
            // Without a go-ahead from the captain or GSX, or the aircraft moving, ask once whether
            // boarding can start and wait.
            if (!State.BoardingAllowed && !gsxBoarding && !boarded && !push)
            {
                // BoardingAsked lets the ready-to-board call go out once, and later samples then
                // return an empty list until something allows boarding.
                if (!State.BoardingAsked)
                {
                    State.BoardingAsked = true;
                    cues.Add(Interphone(CabinScript.ReadyToBoard(People.Passengers.Count)));
                }
                return cues;
            }
            // Any of the captain's go-ahead, GSX or the aircraft moving starts boarding here. The
            // step switch below then runs in the same call, so a pushback already under way
            // completes boarding at once.
            State.BoardingAllowed = true;
            State.StartedAt = now;
            State.BoardingEndsAt = now + BoardingMinutes * 60;
            cues.Add(Pa(CabinScript.BoardingWelcome(flight)));
        }

        switch (State.Step)
        {
            // Boarding ends when GSX reports it finished, or the timer has run out while GSX is
            // not boarding, or the aircraft is on its way. The GSX check stops the timer from
            // cutting short a GSX boarding that is still running.
            case CabinStep.Boarding when boarded || (State.BoardingEndsAt is { } ends && now >= ends && !gsxBoarding) ||
                push:
                State.Step = CabinStep.BoardingComplete;
                cues.Add(Interphone(CabinScript.BoardingComplete(People.Passengers.Count)));
                break;

            // The safety demo starts only once the aircraft is on its way, and the secure call is
            // due three minutes after that.
            case CabinStep.BoardingComplete when push:
                State.Step = CabinStep.SafetyDemo;
                State.SecureAt = now + SecureAfterDemoSeconds;
                cues.Add(Pa(CabinScript.SafetyDemo(flight)));
                break;

            // Once the demo's deadline passes, the cabin reports secure. Takeoff before then is
            // caught further down.
            case CabinStep.SafetyDemo when State.SecureAt is { } at && now >= at:
                State.Step = CabinStep.SecureForTakeoff;
                cues.Add(Interphone("Captain, the cabin is secure for take-off."));
                break;
        }

        if (phase == FlightPhase.TaxiOut)
        {
            // The first taxi-out sample sets the start of the wait, and later samples keep it.
            State.TaxiOutSince ??= now;
            // After 1200 seconds (20 minutes) of taxi-out, passengers grumble once. A captain
            // announcement labelled Delay, recorded by Announced, stops this.
            if (!State.WaitNoted && now - State.TaxiOutSince is { } waited && waited >= 1200 &&
                !State.Announced.Contains("Delay"))
            {
                State.WaitNoted = true;
                Event("pax_wait taxi");
            }
        }

        // If the cabin is still short of secure at takeoff, it counts as a late cabin and is
        // forced to secure, so the rest of the flight can follow.
        if (phase == FlightPhase.Takeoff && State.Step is CabinStep.Boarding or CabinStep.BoardingComplete or CabinStep.SafetyDemo)
        {
            Event("cabin_late takeoff");
            State.Step = CabinStep.SecureForTakeoff;
        }

        // TookOffAt is set here, and MinutesLeft and the second-service time are measured from it.
        if (State.Step == CabinStep.SecureForTakeoff && phase is FlightPhase.Climb or FlightPhase.Cruise)
        {
            State.Step = CabinStep.Climbing;
            State.TookOffAt = now;
        }

        // The belts count as off when the sign is off, or in cruise when the sim doesn't report it.
        bool beltsOff = belts == false || belts == null && phase == FlightPhase.Cruise;

        // The first service starts on the first climb or cruise sample with the belts counted as
        // off. StartService moves the step to Service, so it cannot restart.
        if (State.Step == CabinStep.Climbing && beltsOff && phase is FlightPhase.Climb or FlightPhase.Cruise)
            StartService(now, x => cues.Add(Pa(x)), first: true);
        else if (State.Step == CabinStep.Service)
        {
            // A reading of unknown belts neither pauses nor resumes the service. Only a definite
            // on or off does.
            if (belts == true && !State.ServicePaused)
            {
                State.ServicePaused = true;
                State.PausedAt = now;
                cues.Add(Pa("Ladies and gentlemen, the captain has switched on the seat belt sign. Please return to your seats and fasten your seat belts. We've paused the service for now, and we'll be with you again as soon as we can."));
                // This shares the spacing with the cruise belts reminder, so that reminder cannot
                // follow straight after this pause call.
                State.LastBeltsCallAt = now;
            }
            else if (belts == false && State.ServicePaused)
            {
                State.ServicePaused = false;
                // The paused time is added to the deadline. For example, paused at 1000 and
                // resumed at 1300, the service ends 300 seconds later than planned.
                State.ServiceEndsAt += now - State.PausedAt!.Value;
                cues.Add(Pa("The seat belt sign is off again, so we'll carry on with the service. Thank you for your patience."));
            }
            else if (!State.ServicePaused && State.ServiceEndsAt is { } at && now >= at)
            {
                // Service is over only while it is not paused, so a pause holds the step in
                // Service however long it lasts.
                State.Step = CabinStep.Cruise;
                State.ServicesDone++;
                Event("pax_service " + State.ServicesDone);

                // Only flights of 360 minutes or more get the lights-down call and a second
                // service, and only after the first service.
                if (flight.EnrouteMinutes >= LongHaulMinutes && State.ServicesDone == 1)
                {
                    cues.Add(Pa("Ladies and gentlemen, we're dimming the cabin lights so you can rest. If you need anything at all, just press the call button above your seat."));
                    // The second service is due 100 minutes before the planned end of the cruise.
                    // For example, on a 420-minute flight it comes 320 minutes after takeoff.
                    State.SecondServiceAt = State.TookOffAt + (flight.EnrouteMinutes - 100) * 60;
                }
            }
        }
        else if (State.Step == CabinStep.Cruise)
        {
            // The second service needs ServicesDone to be exactly 1, so it runs at most once.
            // After it, the step returns here with ServicesDone at 2.
            if (State.SecondServiceAt is { } again && now >= again && State.ServicesDone == 1 && beltsOff)
                StartService(now, x => cues.Add(Pa(x)), first: false);
            else if (belts == true &&
                     State.BeltsWereOn == false &&
                     (State.LastBeltsCallAt is not { } last || now - last >= BeltsCallEverySeconds))
            {
                State.LastBeltsCallAt = now;
                cues.Add(Pa("Ladies and gentlemen, the captain has switched on the seat belt sign. Please return to your seats and fasten your seat belts, and the toilets shouldn't be used until the sign is off. Thank you."));
            }
        }
        // This is stored after every check above, so the next sample compares against this
        // sample's reading.
        State.BeltsWereOn = belts;
        // Either the Emergency flag or an emergency announcement triggers this, but only in the
        // air and from climb onwards, and EmergencyCabin keeps it to one call per flight.
        if ((Emergency || State.EmergencyAsked) && !s.OnGround && !State.EmergencyCabin &&
            State.Step is CabinStep.Climbing or CabinStep.Service or CabinStep.Cruise or CabinStep.Descent or CabinStep.SecureForLanding)
        {
            State.EmergencyCabin = true;
            // Clearing the pause stops a paused service from holding the cabin, because the step
            // now leaves Service.
            State.ServicePaused = false;
            cues.Add(Pa("Ladies and gentlemen, as you may have heard from the captain, we'll shortly be making an emergency landing. Please return to your seats now and fasten your seat belts, bring your seat backs upright, stow your tables and put all bags under the seat in front. Listen carefully to the crew and follow their instructions. Thank you."));
            if (State.Step != CabinStep.SecureForLanding)
            {
                // An emergency secures the cabin within 90 seconds, or sooner if the descent's
                // secure time is already nearer. Any earlier secure time is the take-off's, long past.
                State.SecureAt = Math.Min(State.Step == CabinStep.Descent ? State.SecureAt ?? long.MaxValue : long.MaxValue, now + EmergencySecureSeconds);
                // Moving to Descent means the ordinary secure check below handles the emergency
                // too, and the descent transition that follows no longer matches.
                State.Step = CabinStep.Descent;
            }
        }

        // The first descent or approach sample after takeoff starts landing preparation, with the
        // secure call due 480 seconds (8 minutes) later. An emergency has already moved the step
        // to Descent, so its shorter deadline is kept.
        if (phase is FlightPhase.Descent or FlightPhase.Approach && State.Step is CabinStep.Cruise or CabinStep.Climbing or CabinStep.Service)
        {
            State.Step = CabinStep.Descent;
            State.SecureAt = now + SecureBeforeLandingSeconds;
            State.ServicePaused = false;
            cues.Add(Pa(CabinScript.Descent(flight)));
        }

        // Announced can bring this deadline forward when the captain tells the crew to prepare for
        // landing.
        if (State.Step == CabinStep.Descent && State.SecureAt is { } secureAt && now >= secureAt)
        {
            State.Step = CabinStep.SecureForLanding;
            cues.Add(Interphone(State.EmergencyCabin
                ? "Captain, the cabin is prepared for the emergency landing. All passengers have been briefed, and we're taking our seats."
                : "Captain, the cabin is secure for landing."));
        }

        // On the ground before the cabin was secured: it was late, and is secured now.
        if (phase is FlightPhase.Approach or FlightPhase.Landing or FlightPhase.TaxiIn && s.OnGround &&
            State.Step is CabinStep.Cruise or CabinStep.Climbing or CabinStep.Service or CabinStep.Descent)
        {
            Event("cabin_late landing");
            State.Step = CabinStep.SecureForLanding;
        }

        // The arrival PA is made once, on the first landing or taxi-in sample after the cabin is
        // secure.
        if (State.Step == CabinStep.SecureForLanding && phase is FlightPhase.Landing or FlightPhase.TaxiIn)
        {
            State.Step = CabinStep.Landed;
            cues.Add(Pa(CabinScript.Arrival(flight)));
        }

        // A GSX deboarding in progress starts deboarding without the captain's go-ahead. It runs
        // before the interphone ask below, so that ask is then skipped.
        if (State.Step == CabinStep.Landed && phase == FlightPhase.Parked && UseGsx && s.GsxDeboarding is >= 4 and <= 5 && belts != true)
        {
            State.Step = CabinStep.Deboarding;
            State.DeboardingAllowed = true;
            State.DeboardingEndsAt = null;
            State.DeboardingStartedAt = now;
            // The GsxDeboarding flag hands the end of deboarding to GSX's completion code and
            // takes it away from the timer below.
            State.GsxDeboarding = true;
            cues.Add(Pa(CabinScript.Goodbye(Flight)));
        }

        // If GSX is switched off partway through, deboarding ends on the next sample instead of
        // waiting on a code that will not come.
        if (State.Step == CabinStep.Deboarding && State.GsxDeboarding &&
            (!UseGsx || s.GsxDeboarding == 6))
        {
            State.Step = CabinStep.Done;
            cues.Add(Interphone("Captain, all passengers are off. Cabin's closed."));
        }

        // When GSX is not deboarding, the purser asks once on stand with the belts not on, then
        // waits for Go to allow deboarding.
        if (State.Step == CabinStep.Landed && phase == FlightPhase.Parked && belts != true &&
            !State.DeboardingAllowed && !State.DeboardingAsked)
        {
            State.DeboardingAsked = true;
            cues.Add(Interphone("Captain, it's the purser. We're on stand and the passengers are ready to leave. Let us know when we can start deboarding."));
        }

        if (State.Step == CabinStep.Landed && phase == FlightPhase.Parked && belts != true &&
            State.DeboardingAllowed)
        {
            State.Step = CabinStep.Deboarding;
            // One minute per twenty passengers, held between 5 and 20 minutes. For example, 180
            // passengers take 9 minutes and 60 take the floor of 5.
            State.DeboardingEndsAt = now + Math.Clamp(People.Passengers.Count / 20, 5, 20) * 60;
            State.DeboardingStartedAt = now;
            cues.Add(Pa(CabinScript.Goodbye(Flight)));
        }

        // The timer ends only deboarding that GSX does not drive.
        if (State.Step == CabinStep.Deboarding && !State.GsxDeboarding &&
            State.DeboardingEndsAt is { } deboardedAt && now >= deboardedAt)
        {
            State.Step = CabinStep.Done;
            cues.Add(Interphone("Captain, all passengers are off. Cabin's closed."));
        }

        return cues;

        CabinCue Pa(string text) => new(CueKind.Pa, text, purser);

        CabinCue Interphone(string text) => new(CueKind.Interphone, text, purser);

        // Each event is raised once per flight, and the cabin reacts to it.
        void Event(string kind)
        {
            // Events are deduped by their full text, so "cabin_late takeoff" and "cabin_late
            // landing" each fire once but share one mood entry.
            if (State.Events.Contains(kind))
                return;
            State.Events.Add(kind);
            cues.Add(new CabinCue(CueKind.Event, kind, ""));
            // The text before the first space is the reaction kind, and the rest is passed on as
            // its value. For example, "pax_wait taxi" becomes Heard("pax_wait", "taxi", now).
            int space = kind.IndexOf(' ');
            Heard(space < 0 ? kind : kind[..space], space < 0 ? "" : kind[(space + 1)..], now);
        }
    }

    /// <summary>
    /// 180 seconds is also the demo's span in Progress and the limit that a crew
    /// prepare-for-landing announcement brings the secure time down to.
    /// </summary>
    const int SecureAfterDemoSeconds = 180;
    const int SecureBeforeLandingSeconds = 480;
    const int BeltsCallEverySeconds = 600;
    const int LongHaulMinutes = 360;
    const int EmergencySecureSeconds = 90;

    /// <summary>
    /// Mood starts at 100, loses the sum of the Lost ledger and gains the sum of the Won ledger,
    /// clamped to 0 to 100. Won therefore only shows once something has been lost.
    /// </summary>
    public int Mood => (int)Math.Round(Math.Clamp(
        100 - State.Lost.Values.Sum() + State.Won.Values.Sum(), 0, 100));

    /// <summary>
    /// Each entry gives the mood weight per event, the most that kind can add up to, and lines a
    /// passenger may say. A negative weight marks a pleasing event, whose absolute value goes to
    /// the Won ledger.
    /// </summary>
    static readonly Dictionary<string, (double Weight, double Max, string[] Lines)> Reactions = new()
    {
        ["pax_bank"] = (5, 30, ["Whoa, that was a steep turn!", "My drink nearly went over in that turn.", "Is the plane meant to lean that much?"]),
        ["pax_gforce"] = (5, 25, ["My stomach just went somewhere else.", "That was a big jolt.", "Ooh, that pushed me into my seat."]),
        ["pax_rough_belts"] = (10, 30, ["It's bumpy and the seat belt sign is off?", "Shouldn't we be strapped in for this?"]),
        ["bounce"] = (5, 15, ["Did we just bounce?", "That landing took two goes at the ground."]),
        ["cabin_late"] = (10, 20, ["The crew weren't even sitting down!", "That felt rushed, the cabin wasn't ready."]),
        ["pax_wait"] = (5, 5, ["We've been sitting here ages and nobody's said why.", "Are we ever going to take off?"]),
        ["pax_announce"] = (-3, 12, ["Nice to hear from the captain.", "Good to know what's going on.", "Lovely announcement from the flight deck."]),
        ["pax_service"] = (-5, 10, ["The food was actually really nice.", "Great service from the crew today.", "A cup of tea up here is just what I needed."]),
    };
    static readonly string[] SoftLanding = ["Smooth landing, I barely felt it!", "Was that the landing? Lovely.", "Butter. Well done, captain."];
    static readonly string[] HardLanding = ["That was a firm landing.", "Ouch, we hit the ground hard.", "I think my teeth rattled on that landing."];

    /// <summary>
    /// Lets the cabin react to something that happened: a landing rate, or one of the known reactions,
    /// which moves the mood and may draw a passenger comment.
    /// </summary>
    public void Heard(string kind, string value, long now)
    {
        // A landing rate replaces any earlier one rather than adding to it. It costs 0.075 points
        // per fpm above 200, capped at 30. For example, 400 fpm costs 15.
        if (kind == "landing" && int.TryParse(value, out int fpm))
        {
            State.Lost["landing"] = Math.Min(30, Math.Max(0, fpm - 200) * 0.075);
            // At 250 fpm or less a soft-landing line is said, and at 500 or more a hard-landing
            // line. Rates in between draw no comment.
            Say(fpm <= 250 ? SoftLanding : fpm >= 500 ? HardLanding : [], now);
            return;
        }

        // Unknown kinds change nothing and draw no comment.
        if (!Reactions.TryGetValue(kind, out var reaction))
            return;

        // A bank above 45 degrees weighs 10 rather than the usual 5. The value is parsed with
        // invariant culture, so a decimal point reads the same on every locale.
        double weight = kind == "pax_bank" && double.TryParse(value,
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
            out double bank) && bank > 45 ? 10 : Math.Abs(reaction.Weight);
        var ledger = reaction.Weight < 0 ? State.Won : State.Lost;
        // Repeats add up per kind until its maximum. For example, four "pax_bank" events of 5
        // reach 20, and two more hit the cap of 30.
        ledger[kind] = Math.Min(reaction.Max, ledger.GetValueOrDefault(kind) + weight);
        Say(reaction.Lines, now);
    }

    void Say(string[] lines, long now)
    {
        if (lines.Length == 0) return;
        // The line is picked from a hash of the flight, the time and the comment count, so the
        // same inputs give the same line. The uint casts keep a negative hash from making a
        // negative index.
        string line = lines[(int)((uint)CabinPeople.Seed($"{flight.Flight}{now}{State.Comments.Count}") % (uint)lines.Length)];
        // The seat the comment comes from is picked from the time and the line.
        string at = People.Passengers.Count == 0 ? ""
            : People.Passengers[(int)((uint)CabinPeople.Seed($"{now}{line}") % (uint)People.Passengers.Count)].Seat;
        // The comment is shown with the seat it came from, in quotes, when a seat is known.
        State.Comments.Add(new(now, at.Length > 0 ? $"{at}: \"{line}\"" : line));
        // Only the six latest comments are kept, and the oldest is dropped first.
        if (State.Comments.Count > 6)
            State.Comments.RemoveAt(0);
    }

    /// <summary>
    /// Before takeoff this is the full planned en-route time. After takeoff, whole elapsed minutes
    /// are taken off it, and the result is not clamped.
    /// </summary>
    public int MinutesLeft(long now) =>
        State.TookOffAt is not { } at ? flight.EnrouteMinutes : flight.EnrouteMinutes - (int)((now - at) / 60);

    /// <summary>
    /// The captain made this announcement: each is noted once, and the cabin may react to it.
    /// Returns an event cue for it, or null when there is nothing to log.
    /// </summary>
    public CabinCue Announced(Announcement kind, long now)
    {
        // The captain asking the crew to prepare for landing brings the secure call forward.
        if (kind == Announcement.CrewPrepareLanding && State.Step == CabinStep.Descent &&
            State.SecureAt > now + SecureAfterDemoSeconds)
            State.SecureAt = now + SecureAfterDemoSeconds;

        // This flag lets Feed raise the emergency cabin call even when the Emergency property is
        // never set.
        if (kind is Announcement.CrewEmergencyLanding or Announcement.EmergencyLanding)
            State.EmergencyAsked = true;

        // Emergencies are deduped on their own list rather than Announced.
        if (CaptainAnnouncements.IsEmergency(kind))
        {
            string key = "captain_pa " + kind;
            // An emergency announcement returns its event cue once, and repeats return null.
            if (State.Events.Contains(key)) return null;
            State.Events.Add(key);
            return new CabinCue(CueKind.Event, key, "");
        }
        string label = kind.ToString();
        // Every other kind is recorded once under its enum name. Feed also reads this list, where
        // a Delay announcement stops the taxi-out wait complaint.
        if (State.Announced.Contains(label)) return null;
        State.Announced.Add(label);

        // Announcements meant for the crew draw no passenger reaction.
        if (CaptainAnnouncements.ToCrew(kind))
            return null;

        // The label goes in as the value, but the weight is the same 3 for any announcement, and
        // it adds to Won up to 12. That means four distinct announcements reach the cap.
        Heard("pax_announce", label, now);
        return new CabinCue(CueKind.Event, "pax_announce " + label, "");
    }

    /// <summary>
    /// What the captain can do next to move the cabin along, or null when nothing is waiting on them.
    /// </summary>
    public string CaptainGo => State.Step switch
    {
        CabinStep.Boarding when State.StartedAt is null => "Start boarding",
        CabinStep.Boarding => "End boarding now",
        CabinStep.Landed when !State.DeboardingAllowed => "Start deboarding",
        _ => null,
    };

    /// <summary>
    /// Brings forward whatever the captain's next step is rather than waiting out the timers.
    /// </summary>
    public void Go(long now)
    {
        // Each case matches a CaptainGo prompt, and the effect shows on the next Feed. Allowing
        // boarding starts it, moving the end to now completes it unless GSX is still boarding, and
        // allowing deboarding lets it begin once parked with the belts off.
        switch (State.Step)
        {
            case CabinStep.Boarding when State.StartedAt is null:
                State.BoardingAllowed = true;
                break;
            case CabinStep.Boarding:
                State.BoardingEndsAt = now;
                break;
            case CabinStep.Landed:
                State.DeboardingAllowed = true;
                break;
        }
    }

    void StartService(long now, Action<string> pa, bool first)
    {
        State.Step = CabinStep.Service;
        // Under 60 minutes en route the service lasts 15 minutes, and from 60 to 179 it lasts 35.
        // From 180 up it is 60 for the first service and 40 for the second. For example, a
        // 120-minute flight gets 35.
        int minutes = flight.EnrouteMinutes is >= 60 and < 180 ? 35 : flight.EnrouteMinutes < 60 ? 15 : first ? 60 : 40;
        State.ServiceEndsAt = now + minutes * 60;
        State.ServiceStartedAt = now;
        pa(first ? CabinScript.ServiceStarts(flight)
            : "Good morning ladies and gentlemen. We'll shortly be coming through the cabin with breakfast and drinks before we start our descent.");
    }

    /// <summary>
    /// How far through a waiting step the crew are, and how long it has left.
    /// </summary>
    public CabinProgress Progress(long now)
    {
        int c = People.Passengers.Count;

        static double Share(long? from, long? to, long at)
        {
            // This returns 0 when either end is missing or the span is empty or backwards, and
            // otherwise the elapsed share clamped to 0 to 1.
            return from is not { } a || to is not { } b || b <= a ? 0
                : Math.Clamp((double)(at - a) / (b - a), 0, 1);
        }

        // With GSX reporting a passenger total, its own count is followed; otherwise the planned
        // window is.
        if (State.Step == CabinStep.Boarding)
        {
            if (State.StartedAt is not { } began)
                return new CabinProgress("Waiting to board", 0,
                    UseGsx ? $"{c} passengers at the gate. Start boarding here or in GSX when you're ready."
                    : $"{c} passengers at the gate. Start boarding when you're ready.");
            // Once GSX has reported both a total and a boarded count, the bar follows GSX rather
            // than the timer.
            if (UseGsx && GsxShare(GsxBoardedPax) is { } done)
                return new CabinProgress("Boarding", done, $"{(int)Math.Round(done * c)} of {c} on board, following GSX");
            // Timed boarding stops at 98 per cent, so the bar never shows complete before the step
            // actually changes.
            double fraction = Math.Min(0.98, Share(began, State.BoardingEndsAt, now));
            return new CabinProgress("Boarding", fraction, $"{(int)Math.Round(fraction * c)} of {c} on board, {Left(State.BoardingEndsAt)}");
        }
        if (State.Step == CabinStep.Landed && !State.DeboardingAllowed)
            return new CabinProgress("On stand", 0, UseGsx
                ? "Passengers waiting to leave. Start deboarding here or in GSX, with the seat belt sign off."
                : "Passengers waiting to leave. Start deboarding when you're ready, with the seat belt sign off.");
        if (State.Step == CabinStep.BoardingComplete)
            return new CabinProgress("Boarding complete", 1, $"All {c} on board. Ready to close the doors.");
        if (State.Step == CabinStep.SafetyDemo)
            return new CabinProgress("Safety demonstration",
                Share(State.SecureAt - SecureAfterDemoSeconds, State.SecureAt, now),
                "The crew are showing the safety features");
        if (State.Step == CabinStep.Service)
        {
            // During a pause the share is measured at the pause time, so the bar holds still until
            // the service resumes.
            long stopped = State.ServicePaused ? State.PausedAt ?? now : now;
            double fraction = Share(State.ServiceStartedAt, State.ServiceEndsAt, stopped);
            return new CabinProgress(State.ServicesDone == 0 ? "Meal and drinks service" : "Second service", fraction,
                State.ServicePaused ? "Paused while the seat belt sign is on" : Left(State.ServiceEndsAt));
        }
        if (State.Step == CabinStep.Deboarding)
        {
            // A GSX-driven deboarding without a usable GSX total shows a fixed half, because there
            // is no timer to follow.
            double? gsxShare = !State.GsxDeboarding ? null : GsxShare(GsxDeboardedPax);
            double fraction = gsxShare
                ?? (State.GsxDeboarding ? 0.5 : Share(State.DeboardingStartedAt, State.DeboardingEndsAt, now));
            return new CabinProgress("Deboarding", fraction,
                gsxShare is not null ? $"{(int)Math.Round(fraction * c)} of {c} off, following GSX"
                : State.GsxDeboarding ? "Following GSX" : $"{(int)Math.Round(fraction * c)} of {c} off");
        }
        // Steps with nothing to wait on, such as climb, cruise or descent, show no progress.
        return null;

        // Minutes are rounded up with a floor of 1. For example, 61 seconds left shows 2 minutes,
        // and a past deadline shows "nearly done".
        string Left(long? to) =>
            to is not { } end || end <= now ? "nearly done" : $"about {Math.Max(1, (end - now + 59) / 60)} min to go";
    }

    /// <summary>
    /// Refreshed from each sample at the top of Feed, and read by GsxShare.
    /// </summary>
    public int? GsxPax { get; private set; }
    public int? GsxBoardedPax { get; private set; }
    public int? GsxDeboardedPax { get; private set; }

    /// <summary>Fraction of GSX's own passenger total done/boarded, clamped; null if GSX isn't running or has reported no total yet.</summary>
    double? GsxShare(int? done) =>
        GsxPax is > 0 && done is { } d ? Math.Clamp((double)d / GsxPax.Value, 0, 1) : null;

    /// <summary>
    /// How many people the cabin shows as being in the seats at this instant: everyone during
    /// service and while secured, nobody once the cabin is closed.
    /// </summary>
    /// <remarks>
    /// Tracks the same fraction <see cref="Progress"/> reports for boarding and deboarding, so the
    /// number the crew come back with and the number actually sitting in the cabin don't drift apart.
    /// </remarks>
    public int Seated(long now) => State.Step switch
    {
        CabinStep.Boarding => (int)Math.Round((Progress(now)?.Fraction ?? 0) * People.Passengers.Count),
        CabinStep.Deboarding => People.Passengers.Count - (int)Math.Round((Progress(now)?.Fraction ?? 0) * People.Passengers.Count),
        CabinStep.Done => 0,
        _ => People.Passengers.Count,
    };

    /// <summary>
    /// One status line per step, matching the steps Feed moves through. Done and any other step
    /// read as closed.
    /// </summary>
    public string Status => State.Step switch
    {
        CabinStep.Boarding when State.StartedAt is null => "Passengers waiting at the gate",
        CabinStep.Boarding => $"Boarding {People.Passengers.Count} passengers",
        CabinStep.BoardingComplete => "Boarding complete, ready for doors",
        CabinStep.SafetyDemo => "Safety demonstration",
        CabinStep.SecureForTakeoff => "Cabin secure for take-off",
        CabinStep.Climbing => "Seat belt signs on",
        CabinStep.Service => State.ServicePaused ? "Service paused" : "Service under way",
        CabinStep.Cruise => "Cabin quiet",
        CabinStep.Descent => "Preparing the cabin for landing",
        CabinStep.SecureForLanding => "Cabin secure for landing",
        CabinStep.Landed => "Taxiing in, passengers seated",
        CabinStep.Deboarding => "Passengers leaving",
        _ => "Cabin closed",
    };
}
