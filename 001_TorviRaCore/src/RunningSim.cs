using TorviRa.Core.Events;

namespace TorviRa.Core;

/// <summary>Whether a simulator is running on this machine.</summary>
public static class RunningSim
{
    /// <summary>True while MSFS 2020 or 2024 runs; the same process check the PMDG readout uses.</summary>
    public static bool Any() => PmdgFmcReadout.SimRunning();
}
