namespace TorviRa.Core;

/// <summary>One pending event for a flight — a diversion or fuel event awaiting the player's choice.</summary>
public sealed record DiversionPending(int FlightId, string Flight, string At, string Destination, string Reason,
    bool Choose, bool Fuel, string Message, List<FuelCauseChoice> FuelCauses);

/// <summary>One classified fuel sentence, for the tile's gain/drain breakdown.</summary>
public sealed record FuelCauseResult(string Label, string Part, int Lost);

/// <summary>One row of the milestone popup.</summary>
public sealed record MilestoneRow(string Code, string Title, string Text, string Earned);

/// <summary>One flight of the hub's live schedule. CheckDue / InterimUntil are null when nothing is owed.</summary>
public sealed record ScheduleNow(int Seq, int Legs, string Flight, string From, string To, string Departs,
    int LateMinutes, string? CheckDue = null, string? InterimUntil = null);
