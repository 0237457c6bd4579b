namespace TorviRa.Core.Atc;

// How much the first officer helps with the radio work.
public enum FoHelp
{
    /// <summary>
    /// Ordered from no help up to the most help.
    /// </summary>
    Off,
    Frequencies,
    Radios,
}
