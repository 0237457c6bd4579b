/*
 * Tests flight tracking end to end: lines in the add-on's reading format are appended to a file
 * that SimSource polls, its samples are fed into a FlightSession, and the phases, landing rate and
 * sim names are checked before the session is sent to a started Site. The demo tests instead feed
 * DemoSim samples one simulated second at a time, optionally with an AtcController, FirstOfficer
 * and scripted pilot requests, until the session completes. Other tests check that ModuleFollower
 * loses no line appended while it polls, that DemoSim holds until each clearance, and that
 * NextStep picks the home page's step.
 */
using System.Globalization;
using TorviRa.Core;
using TorviRa.Core.Atc;
using Xunit.Abstractions;

namespace TorviRa.Core.Tests;

/// <summary>
/// SimSource reads the user's data folders, which these tests point at a temporary folder
/// through the variables the runtime reads them from; nothing else may run meanwhile.
/// </summary>
[CollectionDefinition("Tracking", DisableParallelization = true)]
public sealed class TrackingCollection;

/// <summary>Flight tracking: the sim's readings and the demo flight, into a FlightSession.</summary>
[Collection("Tracking")]
public sealed class TrackingTests(ITestOutputHelper output)
{
    /// <summary>
    /// Origin for the demo flights, and the fixed position written into every Reading line.
    /// </summary>
    static readonly AirportInfo Heathrow = new("EGLL", "London Heathrow", "GB", 51.4706, -0.461941, 83,
        [new("09L/27R", 12799, false), new("09R/27L", 12008, false)]);
    /// <summary>
    /// Destination for the demo flights; their last sample must lie within 0.05 of these
    /// coordinates, as Geo.Distance measures it.
    /// </summary>
    static readonly AirportInfo Edinburgh = new("EGPH", "Edinburgh", "GB", 55.9500, -3.372500, 136, [new("06/24", 8386, false)]);

    /// <summary>One line as the add-on writes it.</summary>
    static string Reading(double alt, double gs, double ias, double vs, bool ground,
        bool brake = false, bool engines = true, double touchdown = 0) => string.Create(CultureInfo.InvariantCulture,
        $"title='Boeing 737-800' model='B738' sim='SunRise 12.1.2' lat={Heathrow.Latitude} lon={Heathrow.Longitude} alt={alt} gs={gs} ias={ias} hdg=270 vs={vs} ground={ground} touchdown={touchdown} rate=1 slew=False paused=False fuel=12000 overspeed=False stall=False brake={brake} engines={engines}\n");

    /// <summary>
    /// Runs on real time and real timeouts, up to roughly a minute in the worst case.
    /// </summary>
    [Fact]
    public async Task ReadingsTheAddOnWritesAreTrackedUpToFinished()
    {
        // Holds the redirected data folders and the session's flight.json, and is deleted
        // recursively in finally.
        var temp = Directory.CreateTempSubdirectory("torvira-sim-").FullName;
        var (local, roaming) = (Path.Combine(temp, "local"), Path.Combine(temp, "roaming"));
        // The runtime names only folders that exist.
        Directory.CreateDirectory(local);
        Directory.CreateDirectory(roaming);
        // Saved so finally can restore these process-wide variables; they are global, which is why
        // the collection disables parallel runs.
        var before = (Environment.GetEnvironmentVariable("XDG_DATA_HOME"), Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", roaming);
        using var sim = new SimSource();
        try
        {
            // MSFS 2024's folder; on Linux its backslashes are part of the folder's name.
            var readings = SimModule.ReadingFiles(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))[3];
            // Proves the path was built from the redirected XDG_DATA_HOME, so nothing is written
            // into the real user's folders.
            Assert.StartsWith(local, readings);
            // The folder and an empty file must exist before Start, so the first poll finds a file
            // with nothing to skip.
            Directory.CreateDirectory(Path.GetDirectoryName(readings)!);
            File.WriteAllText(readings, "");

            // Stays null until the site session starts; samples arriving before that only complete
            // atGate.
            FlightSession? session = null;
            var names = new List<string?>();
            var phases = new List<FlightPhase>();
            // Each source marks one milestone from the event handlers; TrySetResult keeps repeated
            // events from throwing.
            var connected = new TaskCompletionSource();
            var lost = new TaskCompletionSource();
            var atGate = new TaskCompletionSource();
            var stopped = new TaskCompletionSource();
            var parked = new TaskCompletionSource();
            // A name means connected and null means lost; names records the order, expected at the
            // end as connect, loss, reconnect.
            sim.ConnectionChanged += name =>
            {
                names.Add(name);
                (name == null ? lost : connected).TrySetResult();
            };
            sim.Sample += s =>
            {
                atGate.TrySetResult();
                if (session == null) return;
                session.Feed(s);
                // Adds a phase only when it changes, so the list is the sequence of distinct
                // phases.
                if (phases.LastOrDefault() != session.Phase) phases.Add(session.Phase);
                // Fires on the first stopped sample after TaxiIn is reached, which is the last
                // reading appended below.
                if (session.Phase == FlightPhase.TaxiIn && s.GroundSpeedKt == 0) stopped.TrySetResult();
                if (session.Complete) parked.TrySetResult();
            };
            sim.Start();

            // The sim writes every tick; what stood in the file before the first poll is skipped
            // as left over from an earlier session.
            for (int i = 0; i < 50 && !connected.Task.IsCompleted; i++)
            {
                // Keeps writing until connected, since lines present before the first poll are
                // skipped; at most 50 × 200 ms, about 10 s.
                File.AppendAllText(readings, Reading(83, 0, 0, 0, true, brake: true));
                await Task.Delay(200);
            }
            // The loop may end after 50 tries without a connection; this wait then fails the test
            // after a further second.
            await connected.Task.WaitAsync(TimeSpan.FromSeconds(1));
            await atGate.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("Boeing 737-800", sim.Title);

            // Started as Start_Click starts it, once the sim is connected, on the site's booking.
            await using var site = await Site.StartAsync();
            var api = await site.SignedInAsync();
            var booking = (await api.MeAsync()).Booking!;
            // names[0] is the name reported on the first connection.
            session = await FlightSession.StartAsync(api, booking.Id, booking.Flight, names[0]!, sim.Title, sim.AtcModel,
                Path.Combine(temp, "flight.json"));

            // Six readings: taxi at 15 kt, take-off roll at 80 kt, airborne at 3000 ft climbing
            // 1500 fpm, touchdown at −150 fpm, taxi in at 20 kt, then stopped with brake set and
            // engines off.
            File.AppendAllText(readings,
                Reading(83, 15, 15, 0, true)
                + Reading(83, 80, 80, 0, true)
                + Reading(3000, 180, 170, 1500, false)
                + Reading(83, 120, 130, 0, true, touchdown: -150)
                + Reading(83, 20, 20, 0, true)
                + Reading(83, 0, 0, 0, true, brake: true, engines: false));
            // Stopped means the last reading reached TaxiIn at 0 kt, before any silence sets in.
            await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10));

            // Silence reads as the sim gone; the engines-off hold runs on meanwhile.
            await lost.Task.WaitAsync(TimeSpan.FromSeconds(15));
            // Lets time pass in the engines-off state while no readings arrive; the next reading
            // reconnects the sim and must bring Parked.
            await Task.Delay(TimeSpan.FromSeconds(6));
            File.AppendAllText(readings, Reading(83, 0, 0, 0, true, brake: true, engines: false));
            await parked.Task.WaitAsync(TimeSpan.FromSeconds(10));

            // Taken before SendAsync, for the output line only.
            var (points, events) = (session.State.PendingPoints.Count, session.State.PendingEvents.Count);
            Assert.Equal(SendOutcome.Finished, await session.SendAsync());
            output.WriteLine($"phases {string.Join(" ", phases)}; sent {points} points, {events} events; finish {session.Result?.Status}; names {string.Join(" | ", names)}");
            Assert.Equal([FlightPhase.TaxiOut, FlightPhase.Takeoff, FlightPhase.Climb, FlightPhase.Landing, FlightPhase.TaxiIn, FlightPhase.Parked], phases);
            // The touchdown reading's −150 fpm is reported as its magnitude, 150.
            Assert.Equal(150, session.LandingFpm);
            Assert.Equal(["Microsoft Flight Simulator 2024", null, "Microsoft Flight Simulator 2024"], names);
            // After a finished send nothing is left waiting, and the saved flight.json has been
            // removed.
            Assert.Equal(0, session.Waiting);
            Assert.False(File.Exists(Path.Combine(temp, "flight.json")));
        }
        finally
        {
            // Setting a variable to null removes it, which restores an originally unset variable.
            sim.Dispose();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", before.Item1);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before.Item2);
            Directory.Delete(temp, true);
        }
    }

    [Fact]
    public void LinesAppendedWhileTheFollowerReadsAreAllRead()
    {
        // Each run gets its own temporary folder, removed at the end.
        var file = Path.Combine(Directory.CreateTempSubdirectory("torvira-follow-").FullName, "readings.txt");
        File.WriteAllText(file, "");
        var follower = new ModuleFollower([file]);
        // This first poll on the empty file sets the starting point, so every line written
        // afterwards is new.
        follower.Poll(DateTimeOffset.UtcNow);

        // The add-on keeps writing, a line at a time, while the follower polls.
        const int lines = 10_000;
        var writer = Task.Run(() =>
        {
            // FileShare.ReadWrite lets this append stream stay open while the follower reads the
            // same file.
            using var stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            // AutoFlush pushes each write to the file at once, so polls can catch a line partly
            // written.
            using var text = new StreamWriter(stream) { AutoFlush = true };
            for (int i = 0; i < lines; i++)
            {
                text.Write(Reading(100, 0, 0, 0, true));
                // Spaces the writes so polls interleave with them instead of finding everything at
                // once.
                Thread.SpinWait(2000);
            }
        });
        // Lines are counted as the follower returns them; the total must be exactly 10 000, with
        // none lost or counted twice, even one split across two polls.
        int read = 0;
        while (!writer.IsCompleted) read += follower.Poll(DateTimeOffset.UtcNow).Count;
        // One last poll after the writer ends collects lines written since the loop's final poll.
        read += follower.Poll(DateTimeOffset.UtcNow).Count;

        Assert.Equal(lines, read);
        Directory.Delete(Path.GetDirectoryName(file)!, true);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task TheDemoFlightFliesGateToGateAndFinishes(bool atc)
    {
        // DemoFlightApi stands in for the site; the null argument gives no flight-state file path.
        var session = await FlightSession.StartAsync(new DemoFlightApi(), 0, "EEA1004",
            "Demo", "Boeing 737-800 (demo)", "B738", null);
        // The app sets the destination from the demo booking.
        session.SetDestination(Edinburgh.Latitude, Edinburgh.Longitude, Edinburgh.ElevationFt);
        // With ATC, as the app joins them: the controller and the first officer on the radios hear
        // each sample, and the pilot asks for each clearance the aircraft waits for.
        var ctrl = atc ? new AtcController(new AtcSetup("EEA1004", Heathrow, Edinburgh, "EGLL 010850Z 25012KT 9999 FEW030 14/08 Q1016",
            "EGPH 010850Z 24016KT 9999 SCT025 11/06 Q1012", "UMLAT1F UMLAT UL612 POL UN601 TLA TLA6C", 35000)) : null;
        // The controller reaches DemoSim through a delegate that returns null without ATC.
        var demo = new DemoSim(Heathrow, Edinburgh, 35000, () => ctrl);

        // Fixed start time; each later sample is one second after the last.
        var at = new DateTimeOffset(2025, 6, 1, 9, 0, 0, TimeSpan.Zero);
        var first = demo.Next(at);
        // The demo starts parked at Heathrow: on the ground, brake set, not moving.
        Assert.True(first.OnGround && first.ParkingBrake && first.GroundSpeedKt == 0);
        Assert.True(Geo.Distance(first.Lat, first.Lon, Heathrow.Latitude, Heathrow.Longitude) < 0.01);
        var phases = new List<FlightPhase>();
        var last = first;
        double highest = 0;
        session.Feed(first);
        // Three simulated hours bound the loop, so a flight that never parks ends here and fails
        // the asserts below.
        while (!session.Complete && last.At - at < TimeSpan.FromHours(3))
        {
            last = demo.Next(last.At.AddSeconds(1));
            highest = Math.Max(highest, last.AltFt);
            session.Feed(last);
            if (ctrl != null)
            {
                var now = last.At.ToUnixTimeSeconds();
                // Controller and first officer both take the time in Unix seconds; first-officer
                // calls are passed on to the controller.
                ctrl.Tick(last, session.Phase, now);
                foreach (var fo in FirstOfficer.Tick(ctrl, last, session.Phase, FoHelp.Radios, now, false, false, false, false))
                    if (fo.Call != null) ctrl.Pilot(fo.Call, now);
                // The scripted pilot asks only when no request is pending; at TaxiCleared, for
                // example, it asks ReadyForDeparture once demo.Status starts with "Holding short".
                Intent? ask = ctrl.State.Pending != null ? null : ctrl.State.Step switch
                {
                    AtcStep.NeedClearance => Intent.RequestClearance,
                    AtcStep.Cleared => Intent.RequestPushStart,
                    AtcStep.PushApproved when demo.Status!.StartsWith("Pushed back", StringComparison.Ordinal) => Intent.RequestTaxi,
                    AtcStep.TaxiCleared when demo.Status!.StartsWith("Holding short", StringComparison.Ordinal) => Intent.ReadyForDeparture,
                    _ => null,
                };
                if (ask is { } intent) ctrl.Pilot(new Heard(intent), now);
            }
            if (phases.LastOrDefault() != session.Phase) phases.Add(session.Phase);
        }

        output.WriteLine($"phases {string.Join(" ", phases)}; {(last.At - at).TotalMinutes:0} min; highest {highest:0} ft; landing {session.LandingFpm} fpm; fuel {session.FuelUsedLb} lb; {session.State.PendingPoints.Count} points, {session.State.PendingEvents.Count} events; status '{demo.Status}'");
        Assert.Equal(FlightPhase.Parked, session.Phase);
        Assert.Equal([FlightPhase.TaxiOut, FlightPhase.Takeoff, FlightPhase.Climb, FlightPhase.Cruise,
            FlightPhase.Descent, FlightPhase.Approach, FlightPhase.Landing, FlightPhase.TaxiIn, FlightPhase.Parked], phases);
        // The 35000 ft cruise level is the ceiling, with up to 1000 ft below it allowed.
        Assert.InRange(highest, 34000, 35000);
        Assert.True(last.GroundSpeedKt == 0 && !last.EngineRunning && last.ParkingBrake && last.OnGround);
        Assert.True(Geo.Distance(last.Lat, last.Lon, Edinburgh.Latitude, Edinburgh.Longitude) < 0.05);
        Assert.Equal(150, session.LandingFpm);
        // With ATC, every clearance must have been asked for and given, ending at Done.
        if (ctrl != null) Assert.Equal(AtcStep.Done, ctrl.State.Step);
        // The procedures the demo aircraft flies are all clean.
        Assert.DoesNotContain(session.State.PendingEvents, e => e.Kind == "proc_miss");
        // DemoFlightApi accepts the finished flight.
        Assert.Equal(SendOutcome.Finished, await session.SendAsync());
        Assert.Equal("accepted", session.Result?.Status);
    }

    [Fact]
    public void TheDemoAircraftWaitsForItsClearancesAndFliesWhatItIsGiven()
    {
        // No weather or route, so the controller starts from its defaults.
        var ctrl = new AtcController(new AtcSetup("EEA1004", Heathrow, Edinburgh, null, null, null, 35000));
        var demo = new DemoSim(Heathrow, Edinburgh, 35000, () => ctrl);
        var at = new DateTimeOffset(2025, 6, 1, 9, 0, 0, TimeSpan.Zero);
        // Advances the shared clock one second per sample and returns the last sample; seconds
        // must be at least 1 or null is returned.
        SimSample Fly(int seconds)
        {
            SimSample s = null!;
            for (int i = 0; i < seconds; i++) s = demo.Next(at = at.AddSeconds(1));
            return s;
        }

        // Set directly; the aircraft should tune COM1 to it, seen as 121975 kHz.
        ctrl.State.Frequency = "121.975";
        var s = Fly(600);
        // Without push approval the aircraft stays parked at the gate for all 600 seconds.
        Assert.True(s.GroundSpeedKt == 0 && s.ParkingBrake, "left the gate without push and start");
        Assert.Equal(121975, s.Com1Khz!.Value, 0.001);
        Assert.Equal(int.Parse(ctrl.State.Squawk, CultureInfo.InvariantCulture), s.Squawk);

        // Steps are set directly here, skipping the pilot's requests, to show each one releases
        // the aircraft.
        ctrl.State.Step = AtcStep.PushApproved;
        Assert.True(Fly(30).GroundSpeedKt > 3);
        Assert.Equal(0, Fly(600).GroundSpeedKt);   // pushed, and waits for taxi

        ctrl.State.Step = AtcStep.TaxiCleared;
        Assert.True(Fly(30).GroundSpeedKt > 3);
        s = Fly(600);
        Assert.True(s.OnGround && s.GroundSpeedKt == 0, "took off without a take-off clearance");
        Assert.Equal("Holding short, waiting for take-off clearance", demo.Status);

        // Take-off clearance with a 6000 ft limit and a 270 heading; after 900 seconds it must be
        // level just below 6000 on that heading.
        ctrl.State.Step = AtcStep.TakeoffCleared;
        ctrl.State.ClearedAltitude = 6000;
        ctrl.State.VectorHeading = 270;
        s = Fly(900);
        Assert.False(s.OnGround);
        Assert.InRange(s.AltFt, 5700, 6000);
        Assert.Equal(270, s.Heading);
    }

    /// <summary>
    /// Each case: booking status, has plan, tracking, sim connected, and the expected next step.
    /// </summary>
    [Theory]
    [InlineData("booked", true, true, true, HomeStep.Tracking)]
    [InlineData(null, false, false, true, HomeStep.FindFlight)]
    [InlineData("reported", true, false, true, HomeStep.AwaitingReview)]
    [InlineData("booked", false, false, true, HomeStep.StartTracking)]
    [InlineData("flying", false, false, false, HomeStep.PlanFlight)]
    [InlineData("booked", true, false, false, HomeStep.LoadSim)]
    public void TheHomePageNamesTheNextStep(string? status, bool hasPlan, bool tracking, bool simConnected, HomeStep step)
        => Assert.Equal(step, NextStep.For(status, hasPlan, tracking, simConnected));
}
