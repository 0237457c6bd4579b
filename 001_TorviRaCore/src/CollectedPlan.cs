namespace TorviRa.Core;

/// <summary>Result of pushing a .pln into the simulator.</summary>
public sealed record CollectedPlan(bool Saved, string Message);
