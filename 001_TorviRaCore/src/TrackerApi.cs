using System.Net;
using TorviRa.Core.Atc;
using TorviRa.Core.Voice;

namespace TorviRa.Core;

/// <summary>
/// Size and Sha256 describe the downloadable File; Replaces names other liveries this one
/// supersedes.
/// </summary>
public sealed record LiveryInfo(
    string Registration,
    string Type,
    string TypeName,
    string Aircraft,
    string? Hub,
    string? Package,
    string? Version,
    string? File,
    long Size,
    string Sha256,
    string Requires,
    List<string>? Replaces = null,
    // Optional: raw options as a JSON string, and the PMDG package
    // options of a PMDG aircraft.
    string? Options = null,
    PmdgOptions? Pmdg = null);

// One [section] entry of a PMDG package options file.
public sealed record PmdgSetting(string Section, string Key, string Value);

/// <summary>
/// Settings are written under their Section headings in the options file of Package.
/// </summary>
public sealed record PmdgOptions(string Package, List<PmdgSetting> Settings);

public sealed record LiveryList(List<LiveryInfo> Liveries);

/// <summary>
/// Every call the app makes to the site, with its route: the one list of the site's API.
/// </summary>
public sealed partial class TrackerApi
{
    // The co-pilot seat from the last /api/me, which the crew radio talks through.
    private int? _seat;

    // Free flights have ids of their own, so their flight calls have routes of their own.
    private string Flights => Free ? "api/free/flights" : "api/flights";

    // --- Sign-in and account ---

    /// <summary>Starts a device sign-in: the pilot approves the code on the website.</summary>
    public Task<SignInStart> StartSignInAsync(string deviceName, CancellationToken ct = default)
        => CallAsync<SignInStart>(HttpMethod.Post, "api/auth/device", new { deviceName }, ct, signIn: true);

    /// <summary>
    /// Null while the site waits for the pilot; an ApiException with Error "access_denied" when the pilot
    /// refused, or "expired_token" once the code ran out.
    /// </summary>
    public async Task<SignInResult?> PollSignInAsync(string deviceCode, CancellationToken ct = default)
    {
        try { return await CallAsync<SignInResult>(HttpMethod.Post, "api/auth/token", new { deviceCode }, ct, signIn: true); }
        catch (ApiException ex) when (ex.Error is "authorization_pending" or "slow_down") { return null; }
    }

    /// <summary>Ends this device's sign-in on the site.</summary>
    public Task SignOutAsync(CancellationToken ct = default) => CallAsync(HttpMethod.Post, "api/auth/sign-out", null, ct);

    /// <summary>Signs out another of the pilot's devices.</summary>
    public Task RemoveDeviceAsync(int deviceId, CancellationToken ct = default)
        => CallAsync(HttpMethod.Delete, $"api/devices/{deviceId}", null, ct);

    /// <summary>The pilot, the booking and what waits for them.</summary>
    public async Task<MeInfo> MeAsync(CancellationToken ct = default)
    {
        var me = await CallAsync<MeInfo>(HttpMethod.Get, "api/me", ct: ct);
        _seat = me.Seat?.InviteId;
        return me;
    }

    /// <summary>The pilot's settings on the site, with the choices for each.</summary>
    public Task<SettingsInfo> SettingsAsync(CancellationToken ct = default)
        => CallAsync<SettingsInfo>(HttpMethod.Get, "api/settings", ct: ct);

    /// <summary>Saves the pilot's settings.</summary>
    public Task SaveSettingsAsync(SettingsInfo settings, CancellationToken ct = default)
        => CallAsync(HttpMethod.Put, "api/settings", settings, ct);

    /// <summary>Whether the tracker may be shown as a stream overlay.</summary>
    public Task<OverlayPermission> OverlayAsync(CancellationToken ct = default)
        => CallAsync<OverlayPermission>(HttpMethod.Get, "api/overlay", ct: ct);

    // --- The flight being tracked ---

    /// <summary>Starts (or picks up again) the flight of a booking; never null.</summary>
    public async Task<FlightStart?> StartFlightAsync(int bookingId, string? sim, string? title, CancellationToken ct = default)
        => await CallAsync<FlightStart>(HttpMethod.Post, Flights, new { bookingId, sim, title }, ct);

    /// <summary>Sends points and events; the site keeps each by its seq, so a retry adds nothing twice.</summary>
    public Task RecordAsync(int flightId, IReadOnlyList<PointRecord> points, IReadOnlyList<EventRecord> events, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, $"{Flights}/{flightId}/record", new { points, events }, ct);

    /// <summary>Ends the flight and has it checked; never null.</summary>
    public async Task<FinishResult?> FinishAsync(int flightId, int activeSeconds, int? fuelUsedLb, string? atcModel, CancellationToken ct = default)
        => await CallAsync<FinishResult>(HttpMethod.Post, $"{Flights}/{flightId}/finish", new { activeSeconds, fuelUsedLb, atcModel }, ct);

    /// <summary>Drops the flight; its booking can be flown again.</summary>
    public Task AbandonAsync(int flightId, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, $"{Flights}/{flightId}/abandon", null, ct);

    /// <summary>Files the alternate for the flight.</summary>
    public Task SetAlternateAsync(int flightId, string ident, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, $"{Flights}/{flightId}/alternate", new { ident }, ct);

    /// <summary>Diverts the flight, for the given DivertReasonChoice key.</summary>
    public Task DivertAsync(int flightId, string ident, string reason, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, $"{Flights}/{flightId}/divert", new { ident, reason }, ct);

    /// <summary>Takes back a diversion.</summary>
    public Task CancelDiversionAsync(int flightId, CancellationToken ct = default)
        => CallAsync(HttpMethod.Delete, $"{Flights}/{flightId}/divert", null, ct);

    /// <summary>What happens on board at this moment of the flight; null when nothing does.</summary>
    public Task<HappeningReply?> HappeningAsync(int flightId, string moment, CancellationToken ct = default)
        => CallAsync<HappeningReply?>(HttpMethod.Post, $"{Flights}/{flightId}/happening", new { moment }, ct, orNone: true);

    /// <summary>The full report of a flown airline flight.</summary>
    public Task<FlightReportInfo> FlightReportAsync(int flightId, CancellationToken ct = default)
        => CallAsync<FlightReportInfo>(HttpMethod.Get, $"api/flights/{flightId}/report", ct: ct);

    /// <summary>
    /// One exchange with the shared radio board: the calls made, and what was said after the cursor.
    /// A null channel asks for nothing to hear.
    /// </summary>
    public Task<RadioReply> RadioAsync(int flightId, string? channel, long after, IReadOnlyList<RadioOut> calls,
        RadioPosition? position, CrewState crew, CancellationToken ct = default)
        => CallAsync<RadioReply>(HttpMethod.Post, "api/radio", new { flightId, free = Free, channel, after, calls, position, crew }, ct);

    /// <summary>The co-pilot seat's exchange with the captain's radio: a call or read-back made, and what was said after the cursor.</summary>
    public Task<CrewRadioReply> CrewRadioAsync(long after, Heard? call, string? said, CancellationToken ct = default)
        => _seat is { } seat
            ? CallAsync<CrewRadioReply>(HttpMethod.Post, $"api/crew/{seat}/radio", new { after, call, said }, ct)
            : throw new ApiException(HttpStatusCode.NotFound, "no_seat", null, "You're not in a co-pilot seat.");

    /// <summary>Answers dispatch after a diversion: "flyon" or "report".</summary>
    public Task DiversionChooseAsync(string choice, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, "api/diversion/choice", new { choice }, ct);

    /// <summary>Tells dispatch what caused a fuel diversion (a FuelCauseChoice key).</summary>
    public Task DiversionFuelAsync(string cause, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, "api/diversion/fuel", new { cause }, ct);

    /// <summary>Reports the co-pilot seat's position; the answer says whether the seat is live.</summary>
    public Task<CrewPresence> CrewPresenceAsync(double lat, double lon, CancellationToken ct = default)
        => CallAsync<CrewPresence>(HttpMethod.Post, "api/crew/presence", new { lat, lon }, ct);

    // --- Airports and weather ---

    /// <summary>An airport with its runways and frequencies.</summary>
    public Task<AirportInfo> AirportAsync(string ident, CancellationToken ct = default)
        => CallAsync<AirportInfo>(HttpMethod.Get, $"api/airports/{Seg(ident)}", ct: ct);

    /// <summary>Airports near a position with a runway long enough, nearest first, optionally by name.</summary>
    public async Task<List<NearAirport>> AirportsNearAsync(double lat, double lon, int minRunwayFt, string? name, CancellationToken ct = default)
        => (await CallAsync<NearAirports>(HttpMethod.Get,
            $"api/airports/near?lat={Num(lat)}&lon={Num(lon)}&min_runway_ft={minRunwayFt}"
            + (name == null ? "" : "&name=" + Seg(name)), ct: ct)).Airports;

    /// <summary>The METAR and TAF of an aerodrome.</summary>
    public Task<WeatherReport> WeatherAsync(string ident, CancellationToken ct = default)
        => CallAsync<WeatherReport>(HttpMethod.Get, $"api/weather/{Seg(ident)}", ct: ct);

    // --- Dispatch and bookings ---

    /// <summary>The dispatch desk: the booking, the aircraft here and elsewhere, reports.</summary>
    public Task<DispatchInfo> DispatchAsync(CancellationToken ct = default)
        => CallAsync<DispatchInfo>(HttpMethod.Get, "api/dispatch", ct: ct);

    /// <summary>The legs an aircraft can fly from here, of a LengthChoice key.</summary>
    public Task<LegList> LegsAsync(int aircraftId, string length, CancellationToken ct = default)
        => CallAsync<LegList>(HttpMethod.Get, $"api/dispatch/legs?aircraft_id={aircraftId}&length={Seg(length)}", ct: ct);

    /// <summary>Books a flight; departure is "HH:mm" UTC or empty.</summary>
    public Task BookAsync(int aircraftId, string to, int? routeId, string departure, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, "api/bookings", new { aircraftId, to, routeId, departure }, ct);

    /// <summary>Cancels a booking.</summary>
    public Task CancelBookingAsync(int bookingId, CancellationToken ct = default)
        => CallAsync(HttpMethod.Delete, $"api/bookings/{bookingId}", null, ct);

    /// <summary>Moves the pilot to another airport.</summary>
    public Task JumpAsync(string to, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, "api/jump", new { to }, ct);

    /// <summary>The written briefing of a booking's plan.</summary>
    public Task<PlanBriefing> PlanAsync(int bookingId, CancellationToken ct = default)
        => CallAsync<PlanBriefing>(HttpMethod.Get, $"api/bookings/{bookingId}/briefing", ct: ct);

    /// <summary>Imports the latest SimBrief plan of an alias into a booking.</summary>
    public Task ImportPlanAsync(int bookingId, string alias, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, $"api/bookings/{bookingId}/import", new { alias }, ct);

    /// <summary>The planner page for a booking, relative to the site.</summary>
    public Task<PlannerLink> PlannerLinkAsync(int bookingId, CancellationToken ct = default)
        => CallAsync<PlannerLink>(HttpMethod.Post, $"api/bookings/{bookingId}/planner", ct: ct);

    /// <summary>Fetches the plan made in the planner for a booking.</summary>
    public Task<CollectedPlan> CollectPlanAsync(int bookingId, CancellationToken ct = default)
        => CallAsync<CollectedPlan>(HttpMethod.Post, $"api/bookings/{bookingId}/collect", ct: ct);

    /// <summary>Reports a flight flown without the tracker; the site checks the fields.</summary>
    public Task ReportAsync(int bookingId, string date, string hours, string minutes, string arrived, string note, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, $"api/bookings/{bookingId}/report", new { date, hours, minutes, arrived, note }, ct);

    // --- Pilots and the airline ---

    /// <summary>A pilot's page.</summary>
    public Task<PilotRecord> PilotAsync(int pilotId, CancellationToken ct = default)
        => CallAsync<PilotRecord>(HttpMethod.Get, $"api/airline/pilots/{pilotId}", ct: ct);

    /// <summary>The airline's pilots.</summary>
    public Task<PilotList> PilotsAsync(CancellationToken ct = default)
        => CallAsync<PilotList>(HttpMethod.Get, "api/airline/pilots", ct: ct);

    /// <summary>The airline's totals, ranks, hubs and types.</summary>
    public Task<Overview> OverviewAsync(CancellationToken ct = default)
        => CallAsync<Overview>(HttpMethod.Get, "api/airline", ct: ct);

    /// <summary>The airline's fleet.</summary>
    public Task<FleetList> FleetAsync(CancellationToken ct = default)
        => CallAsync<FleetList>(HttpMethod.Get, "api/airline/fleet", ct: ct);

    /// <summary>The airline's routes.</summary>
    public Task<RouteList> RoutesAsync(CancellationToken ct = default)
        => CallAsync<RouteList>(HttpMethod.Get, "api/airline/routes", ct: ct);

    /// <summary>The flights in the air now.</summary>
    public Task<LiveMap> LiveMapAsync(CancellationToken ct = default)
        => CallAsync<LiveMap>(HttpMethod.Get, "api/airline/live", ct: ct);

    /// <summary>What joining the airline offers.</summary>
    public Task<JoinInfo> JoinInfoAsync(CancellationToken ct = default)
        => CallAsync<JoinInfo>(HttpMethod.Get, "api/join", ct: ct);

    /// <summary>Joins the airline at a hub.</summary>
    public Task<JoinResult> JoinAsync(int hubId, CancellationToken ct = default)
        => CallAsync<JoinResult>(HttpMethod.Post, "api/join", new { hubId }, ct);

    /// <summary>Answers a rank offer: "up", "stay", "senior" or "senior_stay".</summary>
    public Task RankChoiceAsync(string choice, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, "api/rank", new { choice }, ct);

    /// <summary>The pilot's notifications.</summary>
    public Task<NotificationList> NotificationsAsync(CancellationToken ct = default)
        => CallAsync<NotificationList>(HttpMethod.Get, "api/notifications", ct: ct);

    /// <summary>Marks every notification read.</summary>
    public Task ReadNotificationsAsync(CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, "api/notifications/read", null, ct);

    /// <summary>The checklists of every type.</summary>
    public Task<ChecklistList> ChecklistsAsync(CancellationToken ct = default)
        => CallAsync<ChecklistList>(HttpMethod.Get, "api/checklists", ct: ct);

    // --- Downloads ---

    /// <summary>The liveries on offer.</summary>
    public Task<LiveryList> LiveriesAsync(CancellationToken ct = default)
        => CallAsync<LiveryList>(HttpMethod.Get, "api/liveries", ct: ct);

    /// <summary>Downloads a livery's zip to a path; the caller checks its hash.</summary>
    public Task DownloadLiveryAsync(LiveryInfo livery, string path, IProgress<double>? progress = null, CancellationToken ct = default)
        => DownloadAsync($"api/liveries/{Seg(livery.File ?? "")}", path, progress, ct);

    /// <summary>The ATC voice pack's files.</summary>
    public Task<VoicePackList> VoicePackAsync(CancellationToken ct = default)
        => CallAsync<VoicePackList>(HttpMethod.Get, "api/voices", ct: ct);

    /// <summary>The speech recognition pack's files.</summary>
    public Task<VoicePackList> SpeechPackAsync(CancellationToken ct = default)
        => CallAsync<VoicePackList>(HttpMethod.Get, "api/speech", ct: ct);

    /// <summary>Downloads one file of a voice or speech pack; the caller checks its hash.</summary>
    public Task DownloadVoiceFileAsync(VoicePackFile file, string to, IProgress<double>? progress, CancellationToken ct = default)
        => DownloadAsync($"api/voices/files/{Seg(file.File)}", to, progress, ct);

    // --- Co-pilots ---

    /// <summary>The co-pilots page: co-pilots, requests, invites and the seat.</summary>
    public Task<CrewInfo> CrewAsync(CancellationToken ct = default)
        => CallAsync<CrewInfo>(HttpMethod.Get, "api/crew", ct: ct);

    /// <summary>Invites a co-pilot to the booking: "shared" cockpit or "formation".</summary>
    public Task CrewInviteAsync(int pilotId, string mode, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, "api/crew/invites", new { pilotId, mode }, ct);

    /// <summary>Accepts or declines an invite, flying the given aircraft (0 for none).</summary>
    public Task CrewAnswerInviteAsync(int inviteId, bool accept, int aircraftId, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, $"api/crew/invites/{inviteId}/answer", new { accept, aircraftId }, ct);

    /// <summary>Calls off an invite, or leaves the flight it seated.</summary>
    public Task CrewEndInviteAsync(int inviteId, CancellationToken ct = default)
        => CallAsync(HttpMethod.Delete, $"api/crew/invites/{inviteId}", null, ct);

    /// <summary>Asks a pilot, by callsign, to become a co-pilot.</summary>
    public Task CrewRequestAsync(string callsign, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, "api/crew/requests", new { callsign }, ct);

    /// <summary>Accepts or declines a co-pilot request.</summary>
    public Task CrewAnswerRequestAsync(int requestId, bool accept, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, $"api/crew/requests/{requestId}/answer", new { accept }, ct);

    /// <summary>Removes a co-pilot.</summary>
    public Task CrewRemoveAsync(int pilotId, CancellationToken ct = default)
        => CallAsync(HttpMethod.Delete, $"api/crew/copilots/{pilotId}", null, ct);

    /// <summary>A co-pilot's profile and shared flights.</summary>
    public Task<CoPilotProfile> CoPilotProfileAsync(int pilotId, CancellationToken ct = default)
        => CallAsync<CoPilotProfile>(HttpMethod.Get, $"api/crew/copilots/{pilotId}", ct: ct);

    // --- Schedules ---

    /// <summary>The current schedule, the ones before and what a new one may be.</summary>
    public Task<ScheduleInfo> ScheduleAsync(CancellationToken ct = default)
        => CallAsync<ScheduleInfo>(HttpMethod.Get, "api/schedule", ct: ct);

    /// <summary>Has the site draft a schedule; start is "yyyy-MM-dd HH:mm" UTC, length "any" or a LengthChoice key.</summary>
    public Task<SchedulePreview> ScheduleGenerateAsync(int aircraftId, string start, int days, string length, bool interim, CancellationToken ct = default)
        => CallAsync<SchedulePreview>(HttpMethod.Post, "api/schedule/generate", new { aircraftId, start, days, length, interim }, ct);

    /// <summary>Works out the times and problems of a draft.</summary>
    public Task<SchedulePreview> SchedulePreviewAsync(int aircraftId, string start, List<ScheduleDraftLeg> legs, CancellationToken ct = default)
        => CallAsync<SchedulePreview>(HttpMethod.Post, "api/schedule/preview", new { aircraftId, start, legs }, ct);

    /// <summary>Books a draft as the pilot's schedule.</summary>
    public Task ScheduleConfirmAsync(int aircraftId, string start, List<ScheduleDraftLeg> legs, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, "api/schedule", new { aircraftId, start, legs }, ct);

    /// <summary>Cancels the current schedule.</summary>
    public Task ScheduleCancelAsync(CancellationToken ct = default)
        => CallAsync(HttpMethod.Delete, "api/schedule", null, ct);

    // --- Free flights ---

    /// <summary>The free-flight page.</summary>
    public Task<FreeInfo> FreeAsync(CancellationToken ct = default)
        => CallAsync<FreeInfo>(HttpMethod.Get, "api/free", ct: ct);

    /// <summary>Shows or hides the free flights on the pilot's page.</summary>
    public Task ShareFreeAsync(bool shared, CancellationToken ct = default)
        => CallAsync(HttpMethod.Post, "api/free/share", new { shared }, ct);

    /// <summary>Saves the free flight, flown in the given aircraft.</summary>
    public Task SetFreeAsync(FreeForm form, int aircraftId, CancellationToken ct = default)
        => CallAsync(HttpMethod.Put, "api/free/flight", new { form, aircraftId }, ct);

    /// <summary>Saves a new free flight, to be planned.</summary>
    public Task<SavedId> PlanFreeAsync(FreeForm form, CancellationToken ct = default)
        => CallAsync<SavedId>(HttpMethod.Post, "api/free/flight", form, ct);

    /// <summary>Cancels a free flight.</summary>
    public Task CancelFreeAsync(int freeId, CancellationToken ct = default)
        => CallAsync(HttpMethod.Delete, $"api/free/flights/{freeId}", null, ct);

    /// <summary>The latest SimBrief plan of an alias, as a free flight.</summary>
    public Task<FreeImport> ImportFreeAsync(string alias, CancellationToken ct = default)
        => CallAsync<FreeImport>(HttpMethod.Post, "api/free/import", new { alias }, ct);

    /// <summary>The planner page for a free flight, relative to the site.</summary>
    public Task<PlannerLink> FreePlannerLinkAsync(int freeId, CancellationToken ct = default)
        => CallAsync<PlannerLink>(HttpMethod.Post, $"api/free/flights/{freeId}/planner", ct: ct);

    /// <summary>Fetches the plan made in the planner for a free flight.</summary>
    public Task<CollectedPlan> CollectFreePlanAsync(int freeId, CancellationToken ct = default)
        => CallAsync<CollectedPlan>(HttpMethod.Post, $"api/free/flights/{freeId}/collect", ct: ct);

    /// <summary>Adds an aircraft to the free fleet (null id), or changes one.</summary>
    public Task SaveFreeAircraftAsync(int? aircraftId, FreeAircraft aircraft, CancellationToken ct = default)
        => aircraftId is { } id
            ? CallAsync(HttpMethod.Put, $"api/free/aircraft/{id}", aircraft, ct)
            : CallAsync(HttpMethod.Post, "api/free/aircraft", aircraft, ct);

    /// <summary>Removes an aircraft from the free fleet.</summary>
    public Task RemoveFreeAircraftAsync(int aircraftId, CancellationToken ct = default)
        => CallAsync(HttpMethod.Delete, $"api/free/aircraft/{aircraftId}", null, ct);
}
