namespace TorviRa.Core.Cabin;

// What kind of cabin call a placed cue is, and what its chip reads: a PA
// announcement, an interphone call between the flight deck and cabin crew,
// or a cue with no voice of its own (Disruptive, an in-flight incident the
// pilot has to talk their way through).
public enum CueKind
{
    /// <summary>
    /// Pa is zero, the value an unset cue kind holds.
    /// </summary>
    Pa,
    Interphone,
    Event,
}
