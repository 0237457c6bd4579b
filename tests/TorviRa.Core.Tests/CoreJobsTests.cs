/*
 * Drives the core pieces through whole scenarios with made-up samples. ModuleReading parses the
 * module's key=value line into a SimSample. A FlightRecorder's phase steers a CabinDirector's cues
 * across a full flight. An AtcController built from two airports is spoken to through
 * Understand.Parse, advanced with Tick, and helped by FirstOfficer. Several tests write
 * AtcController state fields directly so they can begin mid-flight, and every time passed is a
 * count of seconds.
 */
using TorviRa.Core;
using TorviRa.Core.Atc;
using TorviRa.Core.Cabin;

namespace TorviRa.Core.Tests;

public sealed class CoreJobsTests
{
    [Fact]
    public void ReadingsLineBecomesASample()
    {
        // Fields are space-separated key=value pairs, with names in single quotes. Both alt and
        // ialt are given so the test can see which one the sample takes.
        var line = "title='Boeing 737-800' model='B738' sim='KittyHawk' lat=51.4706 lon=-0.4619 alt=83 gs=12.5 ias=0 " +
                   "hdg=270 vs=-10 ground=True touchdown=0 rate=1 slew=False paused=False fuel=12000 overspeed=False " +
                   "stall=False brake=True engines=True crashed=False ialt=90 belts=1 squawk=4608 apon=0";
        var reading = ModuleReading.Parse(line, DateTimeOffset.FromUnixTimeSeconds(1_700_000_000));

        Assert.NotNull(reading);
        var s = reading.Sample;
        Assert.Equal(("Boeing 737-800", "B738", "KittyHawk"), (reading.Title, reading.AtcModel, reading.SimName));
        Assert.Equal(51.4706, s.Lat);
        Assert.Equal(90, s.AltFt);          // indicated altitude wins over the fixed field
        Assert.Equal(12.5, s.GroundSpeedKt);
        Assert.True(s.OnGround && s.ParkingBrake && s.EngineRunning);
        Assert.True(s.Seatbelts);
        Assert.Equal(1200, s.Squawk);       // 0x1200 as BCD
        Assert.False(s.Autopilot);
        // A number that fails to parse makes the whole reading null, not a partial sample.
        Assert.Null(ModuleReading.Parse("title='x' lat=nope", DateTimeOffset.UnixEpoch));
    }

    [Fact]
    public void CabinFlightFromGateToDeboarding()
    {
        // The 150 is the passenger count that the boarding cues later repeat.
        var flight = new CabinFlight("EEA1004", "B738", "Edinburgh Airport", 150, 45, new DateOnly(2026, 12, 14),
            Airline: "Northwind Airways");
        var cabin = new CabinDirector(flight);
        var recorder = new FlightRecorder();
        var start = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        var spoken = new List<CabinCue>();

        // The recorder is fed first, so the cabin sees the phase this same sample produced. Every
        // cue the cabin returns is collected.
        void Feed(SimSample s)
        {
            recorder.Feed(s);
            spoken.AddRange(cabin.Feed(s, recorder.Phase));
        }

        // At the gate, engines off and standing still: the purser asks before boarding starts.
        var gate = new SimSample { At = start, Lat = 51.4706, Lon = -0.4619, AltFt = 83, OnGround = true, ParkingBrake = true, FuelLb = 12000 };
        Feed(gate);
        Assert.Equal(FlightPhase.Preflight, recorder.Phase);
        // One gate sample gives Preflight and exactly one cue, the request to board.
        // WaitingToBoard stays set until Go is called.
        Assert.Equal([CabinScript.ReadyToBoard(cabin.People.Passengers.Count)], spoken.Select(c => c.Text));
        Assert.True(cabin.WaitingToBoard);

        // Go answers the purser at the given second. The 29 further one-second gate samples give
        // boarding time to reach the welcome.
        cabin.Go(start.ToUnixTimeSeconds());
        for (var i = 1; i < 30; i++) Feed(gate with { At = start.AddSeconds(i) });
        Assert.Contains(CabinScript.BoardingWelcome(flight), spoken.Select(c => c.Text));

        // FakeFlight.Between makes a 50-minute flight to the destination starting 30 minutes on,
        // which ends with the recorder Parked and the cabin at Landed.
        foreach (var s in FakeFlight.Between(51.4706, -0.4619, 55.95, -3.3725, TimeSpan.FromMinutes(50), start.AddMinutes(30)))
            Feed(s);
        Assert.Equal(FlightPhase.Parked, recorder.Phase);
        Assert.Equal(CabinStep.Landed, cabin.State.Step);

        // Go is called again at the last recorded point's time to release deboarding. Parked
        // samples one second and one hour later then carry the cabin through to Done.
        var at = recorder.Points[^1].At;
        cabin.Go(at);
        Feed(gate with { At = DateTimeOffset.FromUnixTimeSeconds(at + 1), Lat = 55.95, Lon = -3.3725 });
        Feed(gate with { At = DateTimeOffset.FromUnixTimeSeconds(at + 3600), Lat = 55.95, Lon = -3.3725 });

        var texts = spoken.Select(c => c.Text).ToList();
        string[] inOrder =
        [
            CabinScript.ReadyToBoard(150), CabinScript.BoardingWelcome(flight), CabinScript.BoardingComplete(150),
            CabinScript.SafetyDemo(flight), CabinScript.Descent(flight), CabinScript.Arrival(flight), CabinScript.Goodbye(flight),
        ];
        // Filtering the spoken texts down to these seven before comparing checks their order while
        // ignoring any cues in between.
        Assert.Equal(inOrder, texts.Where(inOrder.Contains));
        Assert.Contains("Edinburgh.", CabinScript.Arrival(flight));
        Assert.Equal(CabinStep.Done, cabin.State.Step);
    }

    /// <summary>
    /// The departure has ground and tower frequencies and the arrival has none. The setup adds a
    /// report for each airport, a DCT route, a cruise level of 35000 and a radio name.
    /// </summary>
    private static AtcController Controller()
    {
        var from = new AirportInfo("EGLL", "London Heathrow Airport", "GB", 51.4706, -0.4619, 83,
            [new AirportRunway("27L", 12000, false), new AirportRunway("09R", 12000, false)],
            new() { ["ground"] = "121.900", ["tower"] = "118.500" });
        var to = new AirportInfo("EGPH", "Edinburgh Airport", "GB", 55.95, -3.3725, 135,
            [new AirportRunway("24", 8400, false), new AirportRunway("06", 8400, false)]);
        return new AtcController(new AtcSetup("EEA1004", from, to, "EGLL 141220Z 27010KT 9999 FEW030 10/05 Q1013",
            "EGPH 141220Z 24012KT 9999 SCT025 08/04 Q1009", "DCT", 35000, RadioName: "Northwind"));
    }

    [Fact]
    public void AtcClearanceIsReadBack()
    {
        var atc = Controller();
        var request = Understand.Parse($"Heathrow Delivery, {atc.Callsign}, request clearance to Edinburgh", atc.Digits);
        // The second argument is the current time in seconds, and later calls pass larger values.
        var clearance = atc.Pilot(request, 100);

        // Of the calls returned, exactly one expects a reply: the clearance, which needs a
        // readback.
        var said = Assert.Single(clearance, c => c.Expect != null);
        Assert.Contains("cleared to Edinburgh", said.Text);
        Assert.Equal(AtcStep.Cleared, atc.State.Step);
        Assert.True(said.Expect!.NeedsReadback);

        // ReadbackOf gives the correct readback for what was said. Once parsed and sent, it clears
        // Pending.
        var readback = Understand.Parse(atc.ReadbackOf(said.Expect), atc.Digits);
        atc.Pilot(readback, 110);
        Assert.Null(atc.State.Pending);

        // The push approval carries no value, and asks for its readback all the same: its words alone do.
        var push = atc.Pilot(Understand.Parse($"Heathrow Ground, {atc.Callsign}, request push and start", atc.Digits), 130);
        Assert.True(Assert.Single(push, c => c.Expect != null).Expect!.NeedsReadback);
        Assert.Equal(AtcStep.PushApproved, atc.State.Step);
        atc.Pilot(Understand.Parse($"Push and start approved, {atc.Callsign}", atc.Digits), 140);
        Assert.Null(atc.State.Pending);

        // Ready at the holding point on ground's frequency: ground hands the flight to the tower,
        // and the station and frequency move only once that is read back on ground's.
        atc.Pilot(Understand.Parse($"Heathrow Ground, {atc.Callsign}, request taxi", atc.Digits), 150);
        // ReadbackHeard supplies the parsed readback for the pending taxi clearance, so nothing is
        // left pending before the holding point.
        atc.Pilot(atc.ReadbackHeard()!, 160);
        // A sample on the ground with COM1 at 121900 kHz, in TaxiOut, puts the flight at the
        // holding point tuned to ground.
        atc.Tick(new SimSample { At = DateTimeOffset.FromUnixTimeSeconds(400), Lat = 51.4706, Lon = -0.4619, OnGround = true, Com1Khz = 121900 },
            FlightPhase.TaxiOut, 400);
        var contact = Assert.Single(atc.Pilot(Understand.Parse($"Heathrow Ground, {atc.Callsign}, ready for departure", atc.Digits), 410));
        // Right after the ready call, both the speaker and the state still show ground on 121.900.
        Assert.Equal((Station.Ground, Station.Ground, "121.900"), (contact.Station, atc.State.Station, atc.State.Frequency));
        atc.Pilot(atc.ReadbackHeard()!, 420);
        Assert.Null(atc.State.Pending);
        // Only the readback at 420 moves the state to the tower on 118.500.
        Assert.Equal((Station.Tower, "118.500"), (atc.State.Station, atc.State.Frequency));
    }

    [Fact]
    public void ArrivalTowerHandsToGroundOnceOnTheGround()
    {
        var atc = Controller();
        (atc.State.Step, atc.State.Station, atc.State.CheckedIn, atc.State.LandingCleared) = (AtcStep.Airborne, Station.ArrivalTower, true, true);
        // Short final: the recorder is in Landing already, with the wheels still up.
        var final = new SimSample { At = DateTimeOffset.FromUnixTimeSeconds(1000), Lat = 55.93, Lon = -3.30, AltFt = 900, IasKt = 140, GroundSpeedKt = 140 };
        // At 900 ft in Landing with the wheels up, the tower says nothing that expects a reply and
        // keeps the flight.
        Assert.DoesNotContain(atc.Tick(final, FlightPhase.Landing, 1000), c => c.Expect != null);
        Assert.Equal(Station.ArrivalTower, atc.State.Station);

        var down = final with { At = DateTimeOffset.FromUnixTimeSeconds(1060), Lat = 55.95, Lon = -3.3725, AltFt = 135, OnGround = true };
        // Once OnGround is true at the destination, exactly one call expects a reply, and it tells
        // the pilot to vacate.
        var vacate = Assert.Single(atc.Tick(down, FlightPhase.Landing, 1060), c => c.Expect != null);
        Assert.Contains("vacate when able", vacate.Text);
    }

    [Fact]
    public void NeitherTheDescentOnFinalNorTheClimbOfAGoAroundIsCalledALevelBust()
    {
        // A level bust shows up as any call containing "check altitude".
        static bool Checked(List<AtcCall> calls) => calls.Any(c => c.Text.Contains("check altitude"));
        // Cleared for the approach at 3000 ft and with the tower: on final the aircraft goes below it.
        var atc = Controller();
        (atc.State.Step, atc.State.Station, atc.State.CheckedIn, atc.State.ApproachCleared) = (AtcStep.Airborne, Station.ArrivalTower, true, true);
        (atc.State.ClearedAltitude, atc.State.ClimbingTo) = (3000, false);
        var final = new SimSample { At = DateTimeOffset.FromUnixTimeSeconds(1000), Lat = 55.99, Lon = -3.17, AltFt = 2000, IasKt = 150, GroundSpeedKt = 150 };
        // 2000 ft and then 1900 ft, below the 3000 ft cleared, draw no check because the approach
        // is cleared.
        Assert.False(Checked(atc.Tick(final, FlightPhase.Approach, 1000)));
        Assert.False(Checked(atc.Tick(final with { AltFt = 1900 }, FlightPhase.Approach, 1020)));

        // Cleared to land, the pilot goes around by themselves and climbs back to the approach altitude.
        atc = Controller();
        (atc.State.Step, atc.State.Station, atc.State.CheckedIn, atc.State.ApproachCleared, atc.State.LandingCleared) =
            (AtcStep.Airborne, Station.ArrivalTower, true, true, true);
        (atc.State.ClearedAltitude, atc.State.ClimbingTo) = (3000, false);
        var low = final with { Lat = 55.955, Lon = -3.35, AltFt = 300 };
        // At 300 ft in GoAround the controller gives a climb. Passing 1200 ft and 2000 ft on the
        // way back to 3000 ft then draws no check.
        Assert.Contains(atc.Tick(low, FlightPhase.GoAround, 1000), c => c.Text.Contains("climb"));
        Assert.False(Checked(atc.Tick(low with { AltFt = 1200 }, FlightPhase.GoAround, 1010)));
        Assert.False(Checked(atc.Tick(low with { AltFt = 2000 }, FlightPhase.GoAround, 1030)));
    }

    [Fact]
    public void SpokenNumbersAndRestrictionsAreReadWhole()
    {
        // "oh" counts as zero and the digits join into one code. Speeds spoken as "two hundred
        // fifty" or "one twenty" both come out as whole numbers.
        Assert.Equal("7700", Understand.Parse("squawk seven seven oh oh").Squawk);
        Assert.Equal(250, Understand.Parse("reduce speed two hundred fifty knots").Speed);
        Assert.Equal(250, Understand.Parse("two hundred fifty knots").Speed);
        Assert.Equal(120, Understand.Parse("reduce speed one twenty for spacing").Speed);
        // A range with no second altitude is checked, spoken and shown as at the first.
        var leg = new SimLeg("ABC", 55, -3, 4, 5000, 0, 0);
        Assert.Equal((0, false), Restrictions.Check(leg, 5000, 200));
        // With a second altitude of 0, Describe and Short give the same text for AltDesc 4 as for
        // AltDesc 1.
        Assert.Equal(Restrictions.Describe(leg with { AltDesc = 1 }, 6000), Restrictions.Describe(leg, 6000));
        Assert.Equal(Restrictions.Short(leg with { AltDesc = 1 }), Restrictions.Short(leg));
    }

    [Fact]
    public void AnEmergencyInTheCruiseIsPreparedForWithinNinetySeconds()
    {
        var cabin = new CabinDirector(new CabinFlight("EEA1004", "B738", "Edinburgh Airport", 150, 45, new DateOnly(2026, 12, 14)));
        var recorder = new FlightRecorder();
        var start = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        var spoken = new List<string>();
        void Feed(SimSample s)
        {
            recorder.Feed(s);
            spoken.AddRange(cabin.Feed(s, recorder.Phase).Select(c => c.Text));
        }
        var gate = new SimSample { At = start, Lat = 51.4706, Lon = -0.4619, AltFt = 83, OnGround = true, ParkingBrake = true, FuelLb = 12000 };
        Feed(gate);
        cabin.Go(start.ToUnixTimeSeconds());
        for (var i = 1; i < 30; i++) Feed(gate with { At = start.AddSeconds(i) });
        // Samples are fed until the recorder reaches Cruise. TakeWhile tests the phase before each
        // one is fed, and Aggregate returns the last sample fed, the one that produced Cruise.
        var cruise = FakeFlight.Between(51.4706, -0.4619, 55.95, -3.3725, TimeSpan.FromMinutes(50), start.AddMinutes(30))
            .TakeWhile(s => recorder.Phase != FlightPhase.Cruise).Aggregate(gate, (_, s) => { Feed(s); return s; });
        Assert.Contains("Captain, the cabin is secure for take-off.", spoken);

        // With Emergency set in cruise, nothing about preparation is said at 1 s or 30 s after the
        // cruise sample. By 95 s the cabin reports it is prepared, which places the announcement
        // between those two samples.
        cabin.Emergency = true;
        static bool Prepared(List<string> said) => said.Any(t => t.Contains("prepared for the emergency landing"));
        Feed(cruise with { At = cruise.At.AddSeconds(1) });
        Feed(cruise with { At = cruise.At.AddSeconds(30) });
        Assert.False(Prepared(spoken));
        Feed(cruise with { At = cruise.At.AddSeconds(95) });
        Assert.True(Prepared(spoken));
    }

    [Fact]
    public void FirstOfficerReadsBackAndWarnsWhenTheAutopilotDrops()
    {
        var atc = Controller();
        atc.Pilot(Understand.Parse($"Heathrow Delivery, {atc.Callsign}, request clearance", atc.Digits), 100);

        // The first tick only hears the clearance; the answer comes once the first officer's delay is over.
        List<FoAction> Tick(long now) => FirstOfficer.Tick(atc, null, FlightPhase.Preflight, FoHelp.Radios, now, busy: false,
            rough: false, ownStepClimbs: false, autopilotKnownOff: false);
        // At 200 the clearance is only heard. By 260 the delay is over and one action carries a
        // Call, the readback whose spoken text starts with the clearance.
        Assert.Empty(Tick(200));
        var answer = Tick(260).Single(c => c.Call != null);
        Assert.StartsWith("Cleared to Edinburgh", answer.Said);
        var readback = answer.Call!;
        // The readback the first officer builds includes the callsign, and sending it clears
        // Pending.
        Assert.True(readback.Callsign);
        atc.Pilot(readback, 201);
        Assert.Null(atc.State.Pending);

        // TakeOver hands the first officer control. A tick with help Off and the autopilot known
        // to be off then returns a single alert and drops that control.
        FirstOfficer.TakeOver(atc);
        var warning = Assert.Single(FirstOfficer.Tick(atc, null, FlightPhase.Cruise, FoHelp.Off, 300, false, false, false,
            autopilotKnownOff: true));
        Assert.True(warning.Alert);
        Assert.False(atc.State.Fo.Control);
    }
}
