/*
 * Builds the airline sidebar pages (overview, fleet, liveries, routes, the pilot list, one pilot's
 * profile, joining) plus the flight plan card, each by awaiting one _host.Api call and laying the
 * result out as a StackPanel or card of titles, text and tables. Most buttons send their writes
 * through Act, which clears the notice, runs the work, reloads the signed-in state and turns known
 * failures into a notice. Installing, updating and removing a livery, and setting its PMDG
 * options, all work on one Microsoft Flight Simulator install from SimInstalls and refuse while
 * the sim is running. Installing and removing redraw the liveries page afterwards. The SimBrief
 * alias is read from and written to AppData.AliasFile on this PC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using TorviRa.Core;
using TorviRa.Core.Events;
using TorviRa.Core.Voice;

namespace TorviRa;

/// <summary>
/// What each page in the sidebar shows.
/// </summary>
public sealed partial class Pages
{
    /// <summary>
    /// Builds the booking's flight plan card. If b.Plan is set it shows a summary and a briefing
    /// button, otherwise a note that the plan is optional. In both cases it ends with the alias
    /// field, an import button and the attribution line.
    /// </summary>
    private UIElement PlanCard(BookingInfo b)
    {
        var body = new List<UIElement> { Ui.SubTitle("Flight plan") };
        if (b.Plan is { } p)
        {
            // Only parts with a value are added, and they are joined with full stops. For example,
            // CruiseFt 35000 and DistanceNm 1200, with the rest zero or empty, give "Cruise 35,000
            // ft. 1,200 nm." under an English culture.
            var bits = new List<string>();
            if (p.CruiseFt > 0) bits.Add($"Cruise {p.CruiseFt:N0} ft");
            if (p.EnrouteMinutes > 0) bits.Add("En route " + Ui.Time(p.EnrouteMinutes));
            if (p.DistanceNm > 0) bits.Add($"{p.DistanceNm:N0} nm");
            if (p.BlockFuel > 0) bits.Add($"Block fuel {p.BlockFuel:N0} {p.FuelUnits}");
            if (p.Alternate != "") bits.Add("Alternate " + p.Alternate);
            body.Add(Ui.Text(string.Join(". ", bits) + "."));
            if (p.Route != "") body.Add(Ui.Text("Route: " + p.Route, false));
            body.Add(Ui.Row(Ui.Button("Full briefing", () => Act(async () =>
            {
                // The full briefing is fetched from the API on each click, not taken from b.Plan.
                BriefingWindow.Open(_host, b.Flight + " briefing", await _host.Api.PlanAsync(b.Id));
            }), "Small")));
            // It holds other pilots' callsigns until the booking ends, so make
            // clear that only they can see it.
            body.Add(Ui.Text("Only you can see your full briefing. It's deleted after 3 days, or when your booking ends."));
        }
        else
        {
            body.Add(Ui.Text("No plan yet. It's optional: you can still fly and report this flight without one."));
        }

        // The alias stays on this PC; the website returns it but keeps none.
        string alias = "";
        // A missing file leaves the field empty, and an IOException while reading is ignored the
        // same way.
        try { alias = File.Exists(AppData.AliasFile) ? File.ReadAllText(AppData.AliasFile).Trim() : ""; }
        catch (IOException) { }
        // aliasBox is the text box inside the returned field. The import button's lambda reads it
        // at click time, so edits made after the page is drawn are used.
        var (field, aliasBox) = Ui.Field("Import your latest SimBrief plan, using your Navigraph alias",
            alias, 64,
            "Plan the flight in SimBrief first. Your alias is on your Navigraph profile page. It's remembered on this PC only, and the website doesn't keep it. The plan has to match this booking.");
        body.Add(field);
        body.Add(Ui.Row(Ui.Button("Import latest plan", () => Act(async () =>
        {
            // The alias is saved only after the import returns. If ImportPlanAsync throws, the two
            // lines below are skipped and Act reports the error.
            await _host.Api.ImportPlanAsync(b.Id, aliasBox.Text.Trim());
            // The folder is created first so that writing the alias file does not fail on a first
            // run.
            Directory.CreateDirectory(AppData.Folder);
            File.WriteAllText(AppData.AliasFile, aliasBox.Text.Trim());
        }, done: "Your latest SimBrief plan is imported.", then: "dispatch"), "SmallGhost")));
        // OurAirports, not SimBrief or Navigraph: this is where their airport data
        // comes from, and SimBrief says so itself when an airport is unknown or disused.
        body.Add(Ui.Text("SimBrief's airport data can differ from ours, which comes from OurAirports, " +
            "not from Navigraph or SimBrief. If SimBrief can't plan this flight, cancel it and pick another leg."));
        // Without a plan, the fallback notice uses the current UTC year.
        body.Add(Ui.Text(b.Plan?.Attribution ?? $"Copyright © {DateTime.UtcNow.Year} SimBrief / Navigraph"));
        return Ui.Card([.. body]);
    }

    /// <summary>
    /// Runs a write, then re-reads the state and reports the outcome. A bad request shows
    /// the server's message; a signed-out session takes you back to the start, and an
    /// unreachable site shows a note saying so.
    /// </summary>
    private async void Act(Func<Task> work, string? done = null, string? then = null)
    {
        // Act is async void, so nothing above it can catch its exceptions. The listed types become
        // a notice or a sign-out. Any other type is not handled here.
        try
        {
            // Clears the previous outcome before the work starts, so an old message doesn't stay
            // up during the wait.
            _host.Notice(null);
            await work();
            // State is re-read only after the write succeeds, so the pages reflect the change.
            await _host.RefreshMeAsync();
            // Switching pages shows its own confirmation, so a note on the old page would
            // only confuse.
            if (then != null) _host.Show(then);
            // Runs after any page switch, so the confirmation appears on the page being shown.
            _host.Notice(done);
        }
        catch (ApiException e) { _host.Notice(e.Message); }
        catch (SignedOutException) { _host.SignOut(); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            _host.Notice("Couldn't reach the website. Check your connection and try again.");
        }
    }

    // --- Airline ---

    public async Task<UIElement> AirlineAsync()
    {
        var o = await _host.Api.OverviewAsync();
        var col = new StackPanel();
        col.Children.Add(Ui.Title(o.Name));
        col.Children.Add(Ui.Text($"{o.Stats.Pilots} pilots, {o.Stats.Aircraft} aircraft, {o.Stats.Hubs} hubs, " +
                                 $"{o.Stats.Flights} flights logged."));

        // Each card falls back to a setup note when its list is empty. The optional last Table
        // argument gives one number per column header.
        col.Children.Add(Ui.Card(Ui.SubTitle("Ranks"),
            o.Ranks.Count == 0
                ? Ui.Text("The ranks are still being set up.")
                : Ui.Table(["Rank", "Hours", "Unlocks"],
                    o.Ranks.Select(r => new object[]
                    {
                        r.Name, r.MinHours.ToString("N0"),
                        r.Unlocks.Count == 0 ? "Nothing new" : string.Join(", ", r.Unlocks)
                    }))));

        col.Children.Add(Ui.Card(Ui.SubTitle("Hubs"),
            o.Hubs.Count == 0
                ? Ui.Text("The hubs are still being set up.")
                : Ui.Table(["Code", "Airport"],
                    o.Hubs.Select(h => new object[] { h.Ident, h.Name }), [1, 4])));

        col.Children.Add(Ui.Card(Ui.SubTitle("Aircraft types"),
            o.Types.Count == 0
                ? Ui.Text("The fleet is still being set up.")
                : Ui.Table(["Code", "Type", "Group"],
                    o.Types.Select(t => new object[] { t.Code, t.Name, t.Group }), [1, 4, 1])));

        return col;
    }

    // --- Fleet ---

    public async Task<UIElement> FleetAsync()
    {
        var f = await _host.Api.FleetAsync();
        var col = new StackPanel();
        col.Children.Add(Ui.Title("Fleet"));
        col.Children.Add(f.Fleet.Count == 0
            ? Ui.Text("The fleet is still being set up.")
            : Ui.Table(["Aircraft", "Type", "Hub", "Now at", "Status", "Hours"],
                f.Fleet.Select(a => new object[]
                {
                    // Just the registration when there's no name, without an empty bracket.
                    a.Name == "" ? a.Registration : $"{a.Registration} ({a.Name})",
                    a.TypeName, a.Hub, a.At, a.Status, a.Hours.ToString("N1")
                }), [2, 2.5, 1, 1, 1.5, 1]));
        return col;
    }

    // --- Liveries ---

    /// <summary>Our own liveries for the fleet, and how to install one.</summary>
    public async Task<UIElement> LiveriesAsync()
    {
        // Only liveries that pass Liveries.IsSafe are listed or offered.
        var all = (await _host.Api.LiveriesAsync()).Liveries.Where(Liveries.IsSafe).ToList();
        var col = new StackPanel();
        col.Children.Add(Ui.Title("Liveries"));
        col.Children.Add(Ui.Text("Our own livery for each aircraft in the fleet. You need the aircraft itself, " +
            "such as the PMDG 777, installed in your sim. Close the sim before installing."));
        // With nothing to list, the page returns before looking for sim installs.
        if (all.Count == 0)
        {
            col.Children.Add(Ui.Text("There are no liveries to install yet."));
            return col;
        }

        var sims = SimInstalls();
        if (sims.Count == 0)
            col.Children.Add(Ui.Text("No Microsoft Flight Simulator was found on this PC. Start your sim once, then look here again."));
        foreach (var livery in all)
        {
            var body = new List<UIElement>
            {
                Ui.SubTitle($"{livery.Registration}  ·  {livery.TypeName}"),
                Ui.Text($"Based at {livery.Hub}. For the {livery.Aircraft}. Version {livery.Version}, " +
                        $"a {livery.Size / 1048576.0:N0} MB download."),
            };
            foreach (var sim in sims)
            {
                // A null installed version means this package isn't in this sim's Community
                // folder.
                string? installed = Liveries.InstalledVersion(sim.Community, livery.Package);
                bool hasAircraft = Liveries.HasAircraft(sim.Community, livery.Requires);
                // Each sim gets its own hidden status line, and InstallLivery fills in that line
                // only.
                var status = Ui.Text("");
                status.Visibility = Visibility.Collapsed;
                // When neither the livery nor the aircraft it needs is present, no buttons are
                // offered. If the livery is installed but the aircraft is missing, the buttons
                // still show.
                if (installed == null && !hasAircraft)
                    body.Add(Ui.Text($"{sim.Name}: the {livery.Aircraft} isn't in this sim's Community folder."));
                else
                {
                    // There are three states: not installed, the listed version installed, or an
                    // older or different version installed alongside the version on offer.
                    body.Add(Ui.Text($"{sim.Name}: " + (installed == null
                        ? "not installed." : installed == livery.Version
                            ? "installed." : $"version {installed} installed, and {livery.Version} is ready."), false, true));
                    var buttons = new List<UIElement>();
                    // A differing version, including none at all, offers Install or Update. Remove
                    // and the PMDG button need something installed.
                    if (installed != livery.Version)
                        buttons.Add(Ui.Button(installed == null ? "Install" : "Update", () => InstallLivery(livery, sim, status), "Small"));
                    if (installed != null)
                    {
                        // PMDG keeps its settings in one file, so a livery that needs
                        // them can set them itself, and re-set them if PMDG has changed
                        // them since. That rewrites the file, so not with the sim open.
                        if (livery.Pmdg != null)
                            buttons.Add(Ui.Button("Set PMDG settings again", () => ApplyPmdg(livery, sim), "SmallGhost"));
                        buttons.Add(Ui.Button("Remove", () => RemoveLivery(livery, sim), "SmallGhost"));
                    }
                    body.Add(Ui.Row([.. buttons]));
                    body.Add(status);
                }
            }
            if (livery.Pmdg != null)
                body.Add(Ui.Text("Installing also sets this aircraft's PMDG settings to kg, °C, the " +
                    "digital clock (which times the flight for you) and the electronic devices sign. " +
                    "Your other PMDG choices are kept."));
            col.Children.Add(Ui.Card([.. body]));
        }
        return col;
    }

    /// <summary>
    /// Downloads the package to a temporary zip, checks it against livery.Sha256, then installs it
    /// into sim.Community. Progress is written to the status line for this sim.
    /// </summary>
    private async void InstallLivery(LiveryInfo livery, SimInstall sim, TextBlock status)
    {
        // _liveryBusy allows one install at a time across every livery and sim. These checks come
        // before the try, so an early return leaves the flag and the files untouched.
        if (_liveryBusy) { _host.Notice("Another livery is still installing."); return; }
        if (PmdgFmcReadout.SimRunning()) { _host.Notice("Close the sim first, then try again."); return; }
        _liveryBusy = true;
        // All downloads share one temp folder, and each zip is named after livery.File.
        string dir = Path.Combine(Path.GetTempPath(), "EEFlightTracker-liveries");
        string zip = Path.Combine(dir, livery.File);
        try
        {
            Directory.CreateDirectory(dir);
            status.Visibility = Visibility.Visible;
            status.Text = "Starting the download…";
            // A Progress created here reports back on the UI thread, so it can set status.Text.
            // share is a fraction, e.g. 0.42 shows as 42%.
            var progress = new Progress<double>(share => status.Text = $"Downloading… {share:P0}");
            await _host.Api.DownloadLiveryAsync(livery, zip, progress);
            status.Text = "Checking the download…";
            // Hashing runs off the UI thread, and nothing is installed unless the digest matches
            // the listed value.
            if (await Task.Run(() => VoicePack.Sha256Async(zip)) != livery.Sha256)
                throw new InvalidDataException("The download didn't match what the website listed. Try again.");
            // The download takes a while, and PMDG saves its own settings when the sim
            // closes, which would undo the ones this writes. So check once more, just
            // before writing anything.
            if (PmdgFmcReadout.SimRunning())
                throw new IOException("The sim was started during the download. Close it, then try again.");
            status.Text = "Installing…";
            // Installing runs off the UI thread. Any failure in it, or in the PMDG step below, is
            // caught only if it is one of the filtered types.
            await Task.Run(() => Liveries.Install(zip, sim.Community, livery));
            string pmdg = livery.Pmdg == null ? "" : " " + PmdgMessage(livery, sim);
            // The page is rebuilt so the buttons reflect the new version, and the notice is set
            // after that so it shows on the rebuilt page.
            _host.Show("liveries");
            _host.Notice($"The {livery.Registration} livery is installed in {sim.Name}.{pmdg}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                    or InvalidDataException or HttpRequestException or ApiException
                                    or TaskCanceledException)
        {
            status.Text = "";
            _host.Notice("Couldn't install the livery: " + e.Message);
        }
        finally
        {
            // Runs on success and on failure, so the next install is allowed and the downloaded
            // zip does not stay in temp.
            _liveryBusy = false;
            try { File.Delete(zip); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Sets an aircraft's PMDG settings from its livery, reading the livery's own
    /// SimObjects.cfg for any locked to its paint. Returns what it did, for a notice.
    /// </summary>
    private static string PmdgMessage(LiveryInfo livery, SimInstall sim)
    {
        // Both callers check livery.Pmdg for null before calling, so the ! holds.
        var opts = livery.Pmdg!;
        // The PMDG data folder is looked up under the local and roaming application data folders
        // for this sim. A null result means no folder for opts.Package was found.
        string? aircraft = PmdgSettings.AircraftFolder(
            PmdgSettings.DataRoots(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), sim.Name), opts.Package);
        // PMDG's own folder for this aircraft, without any "sim update" suffix,
        // so an update doesn't lose these settings.
        if (aircraft == null)
            return $"The {livery.Aircraft} hasn't been flown in this sim yet, so its settings weren't set. " +
                   "Fly it once, then press Set PMDG settings again here.";
        // The livery's own SimObjects.cfg, for any setting PMDG won't set unless it's
        // locked to this paint. Only read from inside its own folder.
        string? options = null;
        if (livery.Options is { } optionsPath)
        {
            // The trailing separator keeps a sibling folder whose name starts the same way from
            // passing the prefix check below.
            string community = Path.GetFullPath(Path.Combine(sim.Community, livery.Package)) + Path.DirectorySeparatorChar;
            // Forward slashes from the website are turned into local separators before the path is
            // resolved.
            string path = Path.GetFullPath(Path.Combine(community, optionsPath.Replace('/', Path.DirectorySeparatorChar)));
            // A path that resolves outside the package, such as "../other/x.cfg", becomes null and
            // Apply gets no options file.
            options = path.StartsWith(community, StringComparison.OrdinalIgnoreCase) ? path : null;
        }
        // Apply returns a word that completes the sentence below.
        string done = PmdgSettings.Apply(aircraft, livery.Registration, opts.Settings, options);
        return $"PMDG's settings for {livery.Registration} were {done}: kg, °C, " +
               "the digital clock and the electronic devices sign.";
    }

    /// <summary>
    /// Re-applies PMDG settings for an installed livery. It runs synchronously and reports through
    /// a notice either way.
    /// </summary>
    private void ApplyPmdg(LiveryInfo livery, SimInstall sim)
    {
        if (PmdgFmcReadout.SimRunning())
        { _host.Notice("Close the sim first, then try again. PMDG saves its settings when the sim closes, which would undo this."); return; }
        try { _host.Notice(PmdgMessage(livery, sim)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        { _host.Notice("Couldn't change PMDG's settings: " + e.Message); }
    }

    private void RemoveLivery(LiveryInfo livery, SimInstall sim)
    {
        if (PmdgFmcReadout.SimRunning()) { _host.Notice("Close the sim first, then try again."); return; }
        try
        {
            // After removal the page is redrawn, so this sim's row goes back to offering Install.
            Liveries.Remove(sim.Community, livery.Package);
            _host.Show("liveries");
            _host.Notice($"The {livery.Registration} livery is removed from {sim.Name}. " +
                      "PMDG's settings for it are left as they are.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { _host.Notice("Couldn't remove the livery: " + e.Message); }
    }

    // --- Routes ---

    public async Task<UIElement> RoutesAsync()
    {
        var r = await _host.Api.RoutesAsync();
        var col = new StackPanel();
        col.Children.Add(Ui.Title("Routes"));
        col.Children.Add(Ui.Text("Our regular services. Dispatch also offers other legs from wherever your aircraft is."));
        col.Children.Add(r.Routes.Count == 0
            ? Ui.Text("No regular routes yet.")
            : Ui.Table(["Flight", "From", "To", "Aircraft"],
                r.Routes.Select(x => new object[]
                {
                    x.Flight, $"{x.From} {x.FromName}", $"{x.To} {x.ToName}", x.Type ?? "Any suitable"
                }), [1, 3, 3, 1]));
        return col;
    }

    // --- Pilots ---

    public async Task<UIElement> PilotsAsync()
    {
        var p = await _host.Api.PilotsAsync();
        var col = new StackPanel();
        col.Children.Add(Ui.Title("Pilots"));
        col.Children.Add(p.Pilots.Count == 0
            ? Ui.Text("Nobody has joined yet.")
            : Ui.Table(["Pilot", "Rank", "Hub", "Hours"],
                p.Pilots.Select(x => new object[]
                {
                    // A pilot with no name shows with no separator at all.
                    Ui.Link(x.Name == null ? x.Callsign : x.Callsign + "  " + x.Name,
                        () => _host.ShowPilot(x.Id)),
                    x.Rank, x.Hub, x.Hours.ToString("N1")
                }), [3, 2, 1, 1]));
        return col;
    }

    public async Task<UIElement> PilotAsync(int id)
    {
        var r = await _host.Api.PilotAsync(id);
        var col = new StackPanel();
        // With no name the callsign becomes the title, and the line below leaves it out so it is
        // not shown twice.
        col.Children.Add(Ui.Title(r.Name ?? r.Callsign));
        col.Children.Add(Ui.Text(
            $"{(r.Name == null ? "" : r.Callsign + ", ")}{r.Rank}. Home hub {r.Hub}, now at {r.At}, {r.Hours:N1} hours.",
            false, true));
        if (r.Rating is { } rating)
            col.Children.Add(Ui.Text(RatingLine(rating), false));
        col.Children.Add(Ui.Card(
            Ui.SubTitle("Progress"),
            Ui.Text(r.NextRank == null
                ? "The top rank in the airline."
                : $"{Math.Max(0, r.NextRank.MinHours - r.Hours):N1} hours to go until {r.NextRank.Name} ({r.NextRank.MinHours:N0} hours).", false),
            Ui.Text("Aircraft in this rank's groups: " +
                    (r.Unlocked.Count == 0 ? "none yet." : string.Join(", ", r.Unlocked.Select(t => t.Code))))));
        col.Children.Add(LogbookCard(r));
        // FreeLogbookCard can return null, and then no card is added.
        if (FreeLogbookCard(r) is { } freeCard)
            col.Children.Add(freeCard);
        return col;
    }

    // --- Join ---

    public async Task<UIElement> JoinAsync()
    {
        var info = await _host.Api.JoinInfoAsync();
        var col = new StackPanel();
        col.Children.Add(Ui.Title("Join the airline"));
        // Joining needs at least one hub and a first rank. Otherwise only the note is shown.
        if (info.Hubs.Count == 0 || info.FirstRank == null)
        {
            col.Children.Add(Ui.Text("The airline is still being set up, so joining isn't open yet."));
            return col;
        }

        // The first hub is the default choice. The chips' click actions change this captured
        // local, and the Join button reads it when pressed.
        int hub = info.Hubs[0].Id;
        col.Children.Add(Ui.Text("You'll start as " + info.FirstRank + ", based at your home hub. Choose one:", false));
        col.Children.Add(Ui.Row(info.Hubs.Select(h =>
            Ui.Chip(h.Ident + " " + h.Name, "joinhub", h.Id == hub, () => hub = h.Id)).ToArray()));
        col.Children.Add(Ui.Text("Your callsign, rank, hours and current airport can be seen by anyone. " +
            (info.Locked
                ? "Your name won't show on the airline pages, only your callsign. That's how it works for members under 18 and accounts with no date of birth."
                : "You can choose who sees your name in your settings.")));
        col.Children.Add(Ui.Row(
            Ui.Button("Join the airline", () => Act(() => _host.Api.JoinAsync(hub),
                "Welcome aboard.", then: "home"), "Pill"),
            // Offered here, since this is where someone ends up when the stored sign-in
            // turns out to be useless rather than when they ask to leave.
            Ui.Button("Sign out", _host.SignOut, "Ghost")));
        return col;
    }
}
