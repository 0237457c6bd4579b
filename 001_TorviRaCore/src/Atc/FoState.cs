namespace TorviRa.Core.Atc;

/// <summary>One step of the planned climb: where it is and the altitude to ask for there.</summary>
public sealed record PlanStep(double Lat, double Lon, int Ft);

/// <summary>What the copilot is doing on its own while you fly: that's all it tracks by hand.</summary>
public sealed class FoState
{
    /// <summary>The copilot has control.</summary>
    public bool Control { get; set; }

    /// <summary>The frequency the copilot last saw tuned: to know when the pilot has changed it themselves.</summary>
    public string? SeenFrequency { get; set; }

    /// <summary>The frequency the copilot is trying to tune.</summary>
    public string? TuningTo { get; set; }

    /// <summary>
    /// When the next com1 attempt is due, in the same units as the now passed to the tick; it is
    /// set six back so the first try goes out at once.
    /// </summary>
    public long TuneAt { get; set; }

    /// <summary>
    /// Attempts sent for TuningTo; at two the copilot stops and asks the pilot to tune it.
    /// </summary>
    public int TuneTries { get; set; }

    /// <summary>The copilot doesn't sit on the radio all day: it answers after a moment, like someone.</summary>
    public long AnswerAt { get; set; }

    /// <summary>The copilot's "with you" after a frequency change.</summary>
    public long? CheckInAt { get; set; }

    /// <summary>The next step of the Centre climb it will ask for.</summary>
    public int StepNext { get; set; }

    /// <summary>It has asked for the step in view and is waiting for it to be given.</summary>
    public bool StepAsked { get; set; }

    /// <summary>How far the top of descent calls have gone (1 at twenty minutes, 2 at five minutes, 3 once the descent was given without a prediction).</summary>
    public int TodCalls { get; set; }

    /// <summary>
    /// When the last top of descent call went out; the reminder every five minutes counts from
    /// here.
    /// </summary>
    public long? TodCalledAt { get; set; }

    /// <summary>The PA for the start of the descent has been made.</summary>
    public bool DescentPa { get; set; }

    /// <summary>It has asked Approach to hold.</summary>
    public bool HoldAsked { get; set; }

    /// <summary>The hold leg the copilot is on: -1 when not flying one.</summary>
    public int HoldLeg { get; set; } = -1;

    /// <summary>
    /// When the current hold leg began; 0 makes the next tick turn at once.
    /// </summary>
    public long HoldLegAt { get; set; }

    /// <summary>The heading the hold was entered on: the copilot's own, not the plan's.</summary>
    public int HoldInbound { get; set; }

    /// <summary>
    /// The copilot itself switched the belts on, so only then does it switch them off.
    /// </summary>
    public bool BeltsOn { get; set; }

    /// <summary>How long the air has been smooth: belts are let go only when it sticks.</summary>
    public long? SmoothSince { get; set; }

    /// <summary>
    /// When the turbulence PA was last made, so it isn't repeated within half an hour.
    /// </summary>
    public long? RoughPaAt { get; set; }

    /// <summary>The instruction the copilot has heard and is about to answer.</summary>
    public string PendingText { get; set; } = "";
}
