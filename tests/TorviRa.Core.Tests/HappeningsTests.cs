using TorviRa.Core;
using TorviRa.Core.Cabin;
using TorviRa.Core.Events;

namespace TorviRa.Core.Tests;

/// <summary>The cabin's side of a flight: its happenings (job 39) and the captain's spoken PA (job 38).</summary>
public sealed class HappeningsTests
{
    [Fact]
    public void ABirdStrikePlaysAtItsMomentsAndFailsTheEngineItNames()
    {
        // As MainWindow.OnSample joins them: the recorder's phase feeds the moments.
        var recorder = new FlightRecorder();
        var moments = new HappeningMoments();
        var said = new List<string>();
        SimSample? airborne = null;
        foreach (var s in FakeFlight.Between(51.4706, -0.4619, 55.95, -3.3725, TimeSpan.FromMinutes(50),
                     DateTimeOffset.FromUnixTimeSeconds(1_700_000_000)))
        {
            recorder.Feed(s);
            if (moments.Feed(s, recorder.Phase, s.At.ToUnixTimeSeconds()) is { } moment) said.Add(moment);
            if (!s.OnGround) airborne ??= s;
        }
        // Each moment once, in flight order; the ground ones never come back after landing.
        Assert.Equal(["preflight", "pushback", "departure", "climb", "cruise", "cruise2", "descent"], said);

        // HappeningService plays the stage whose moment this is: the bird is hinted at the gate
        // and matters on departure.
        var (hint, _, matters) = HappeningScript.Moments["wildlife"];
        Assert.Equal(("preflight", "departure"), (hint, matters));
        var (quirky, captain) = HappeningScript.Lines("wildlife", "matters", "14C");
        Assert.NotNull(quirky);
        Assert.Contains("left engine", captain);

        // FailureService.Start arms the plan for the aircraft flown, and writes it as the add-on reads it.
        Assert.False(airborne!.OnGround);
        Assert.Equal("sim engine1", FailurePlan.For("wildlife", "matters", airborne.PmdgFmcModel));
        Assert.Equal("pmdg ENGINE|ENG 1 SEVERE DAMAGE", FailurePlan.For("wildlife", "matters", 2));
        Assert.Null(FailurePlan.For("weather", "matters", null));
        Assert.Equal("alive 3\nsim engine1\n", FailurePlan.File(3, ["sim engine1"]));
    }

    [Fact]
    public void TheCaptainsWordsCountAsTheAnnouncementOfThePhaseOnce()
    {
        // PaClassifier reads what Whisper heard; CabinService.MarkAnnounced hands it to the director.
        Assert.Equal(Announcement.Welcome, PaClassifier.Classify("Ladies and gentlemen, this is your captain speaking.", FlightPhase.Preflight));
        Assert.Equal(Announcement.AfterTakeoff, PaClassifier.Classify("Ladies and gentlemen, this is your captain speaking.", FlightPhase.Climb));
        Assert.Equal(Announcement.CrewSeatsTakeoff, PaClassifier.Classify("Cabin crew, seats for take-off.", FlightPhase.TaxiOut));
        Assert.Null(PaClassifier.Classify("Welcome to Edinburgh.", FlightPhase.Cruise));
        Assert.Null(PaClassifier.Classify("uh", FlightPhase.Cruise));

        var cabin = new CabinDirector(new CabinFlight("EEA1004", "B738", "Edinburgh Airport", 150, 45, new DateOnly(2026, 12, 14)));
        var kind = PaClassifier.Classify("Good day from the flight deck, about forty minutes to go.", FlightPhase.Cruise)!.Value;
        Assert.Equal("pax_announce Cruise", cabin.Announced(kind, 100)!.Text);
        Assert.Null(cabin.Announced(kind, 200));
        Assert.Equal(3, cabin.State.Won["pax_announce"]);
        // A call to the crew is noted, but draws nothing from the passengers.
        Assert.Null(cabin.Announced(Announcement.CrewSeatsLanding, 300));
        Assert.Contains("CrewSeatsLanding", cabin.State.Announced);

        // The weather the captain mentions comes from the report's weather groups alone, not from
        // the station's letters or the remarks.
        Assert.Equal("clear skies and twenty degrees", CaptainAnnouncements.DescribeMetar("KRAL 141253Z 27010KT 10SM CLR 20/10 A3000 RMK AO2 TSNO"));
        Assert.Equal("thunderstorms and twenty degrees", CaptainAnnouncements.DescribeMetar("KRAL 141253Z 27010KT 5SM +TSRA OVC020 20/18 A2990"));
    }
}
