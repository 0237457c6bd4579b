namespace TorviRa.Core.Voice;

// The effect a voice is played with.
public enum VoiceEffect
{
    /// <summary>
    /// None is zero, the value an unset effect holds.
    /// </summary>
    None,
    Cabin,
    Radio,
    Phone,
}
