namespace TorviRa.Core.Cabin;

/// <summary>An announcement cue: its kind, its text, and optionally which voice to say it in.</summary>
public sealed record CabinCue(CueKind Kind, string Text, string Voice = "");

/// <summary>A progress report: a title, the fraction done, and a detail.</summary>
public sealed record CabinProgress(string Title, double Fraction, string Detail);

/// <summary>One comment and when it was made.</summary>
public sealed record CabinComment(long At, string Text);

/// <summary>The flight the cabin works on.</summary>
public sealed record CabinFlight(string Flight, string Type, string Destination, int Passengers, int EnrouteMinutes, DateOnly Date, CabinLayout? Layout = null, string Airline = "Earth's Elite Air");

/// <summary>The cabin's current situation.</summary>
public sealed class CabinState
{
    /// <summary>
    /// The long? stamps below stay null until their moment has happened, so a null stamp means "not
    /// yet" rather than zero.
    /// </summary>
    public CabinStep Step { get; set; }
    public long? StartedAt { get; set; }
    public long? BoardingEndsAt { get; set; }
    public long? SecureAt { get; set; }
    public long? TookOffAt { get; set; }
    public long? ServiceEndsAt { get; set; }
    /// <summary>
    /// ServicePaused and PausedAt are paired: PausedAt holds when the current pause began.
    /// </summary>
    public bool ServicePaused { get; set; }
    public long? PausedAt { get; set; }
    /// <summary>
    /// Counts completed services, so SecondServiceAt applies once this reaches one.
    /// </summary>
    public int ServicesDone { get; set; }
    public long? SecondServiceAt { get; set; }
    public long? LastBeltsCallAt { get; set; }
    /// <summary>
    /// Null until the belts have been seen once, so the first reading is not taken for a change.
    /// </summary>
    public bool? BeltsWereOn { get; set; }
    public long? DeboardingEndsAt { get; set; }
    public long? ServiceStartedAt { get; set; }
    public long? DeboardingStartedAt { get; set; }
    /// <summary>
    /// Set when deboarding is run through GSX instead of the cabin's own timer.
    /// </summary>
    public bool GsxDeboarding { get; set; }

    /// <summary>
    /// Each Allowed flag is paired with an Asked flag, which records that the crew has already put
    /// the question, so it is asked only once.
    /// </summary>
    public bool BoardingAllowed { get; set; }
    public bool BoardingAsked { get; set; }

    public bool DeboardingAllowed { get; set; }
    public bool DeboardingAsked { get; set; }

    /// <summary>
    /// Null when not taxiing out; WaitNoted records that the wait has already been remarked on, so
    /// the remark is not repeated.
    /// </summary>
    public long? TaxiOutSince { get; set; }
    public bool WaitNoted { get; set; }

    /// <summary>
    /// EmergencyCabin is set once the cabin is in its emergency state; EmergencyAsked records that
    /// the question has already been put.
    /// </summary>
    public bool EmergencyCabin { get; set; }
    public bool EmergencyAsked { get; set; }

    /// <summary>
    /// Events and Announced are keyed by name, so a name already listed is treated as done.
    /// </summary>
    public List<string> Events { get; set; } = new();
    /// <summary>Announcements already made.</summary>
    public List<string> Announced { get; set; } = new();
    /// <summary>
    /// Lost and Won accumulate amounts per key; a missing key counts as nothing yet.
    /// </summary>
    public Dictionary<string, double> Lost { get; set; } = new();
    public Dictionary<string, double> Won { get; set; } = new();

    public List<CabinComment> Comments { get; set; } = new();
}
