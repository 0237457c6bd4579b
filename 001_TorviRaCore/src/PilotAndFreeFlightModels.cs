using System.Text.Json.Serialization;

namespace TorviRa.Core;

/// <summary>
/// Landing rate is nullable, so a check ride can carry no recorded value; Failures is a required
/// list, and Result may be null.
/// </summary>
public sealed record CheckRideRow(int Id, string FlownOn, string Type, int? LandingFpm, string Status, string? Result, List<string> Failures, string Reply);

/// <summary>
/// Parameters after Logbook default to null, so consumers must handle absent rated types, training,
/// ratings and free-flight data.
/// </summary>
public sealed record PilotRecord(int Id, string Callsign, string Name, bool Self, string Rank, string Hub, string At, double Hours, NextRank NextRank, List<TypeRow> Unlocked, List<LogbookRow> Logbook, List<TypeRow>? Rated = null, List<TrainingRow>? Training = null, List<CheckRideRow>? CheckRides = null, PilotRating? Rating = null, List<RatingPart>? Breakdown = null, List<MilestoneRow>? Milestones = null, List<FreeShared>? FreeLogbook = null, double? FreeHours = null);

public sealed record FreeShared(string Date, string Flight, string From, string To, string Type, int Minutes, int? LandingFpm);

/// <summary>One aircraft of the pilot's own free-flight fleet; the airline fields fill in a flight's callsign.</summary>
public sealed record FreeAircraft(int Id, string Registration, string TypeCode, string TypeName, string AirlineIcao, string AirlineName, string RadioName);

/// <summary>
/// A free flight as planned; Status "live" means it is being tracked. Registration and TypeCode come
/// from an imported plan and are matched against the fleet.
/// </summary>
public sealed record FreeForm(int Id, string Status, int AircraftId, string AirlineIcao, string AirlineName, string RadioName, string FlightNumber, string From, string To, string Alternate, string Route, int CruiseFt, int? Passengers, int? CargoKg, int? BlockFuel, string FuelUnits, string DepartsAt, string Network, string Notes, List<TorviRa.Core.Atc.PlanStep>? Steps, string Registration, string TypeCode);

/// <summary>One flown free flight in the pilot's own free logbook; Arrived is set where it ended elsewhere.</summary>
public sealed record FreeLogRow(string Date, string Flight, string From, string To, string Arrived, string Aircraft, string Type, int Minutes, int? LandingFpm);

/// <summary>The free-flight page: the fleet, the planned flight if any, the networks offered and the logbook.</summary>
public sealed record FreeInfo(List<FreeAircraft> Fleet, FreeForm? Flight, List<NameChoice> Networks, List<FreeLogRow> Logbook, double Hours, bool Shared, bool FlightsHidden, bool HasBooking);

/// <summary>The id the site gave something just saved.</summary>
public sealed record SavedId(int Id);

/// <summary>The latest SimBrief plan for an alias, as a free flight to check and save.</summary>
public sealed record FreeImport(FreeForm Plan);
