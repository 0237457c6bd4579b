/*
 * Builds the free-flight page from one `FreeAsync` snapshot: a summary card with the sharing
 * switch, then one of four middle cards, the fleet card and the logbook. Three instance fields
 * carry state between rebuilds of the page. `_freeEditing` swaps a saved flight's card for the
 * form, `_freeDraft` seeds that form, and `_freeMore` keeps its optional details open.
 * `FreeFlightCard`, the SimBrief import row and `FreeFormCard` set these fields before the host
 * shows "free" again. The page read after that shows their result.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using TorviRa.Core;

namespace TorviRa;

public sealed partial class Pages
{
    /// Flying anything in your own aircraft, with the crew and ATC as on airline flights.
    public async Task<UIElement> FreeFlightAsync()
    {
        // Every card below reads this single snapshot, so the page only reflects server changes
        // when it is built again.
        var free = await _host.Api.FreeAsync();
        var panel = new StackPanel();
        panel.Children.Add(Ui.Title("Free flight"));

        var share = new CheckBox
        {
            Content = "Show my free flights on my pilot page, in their own section apart from my airline flights",
            IsChecked = free.Shared,
            Margin = new Thickness(0, 14, 0, 4),
        };
        // The new checked state is read at click time, both for the request and for choosing which
        // confirmation message goes with it.
        share.Click += (_, _) => Act(() => _host.Api.ShareFreeAsync(share.IsChecked == true), share.IsChecked == true ? "Your free flights now show on your pilot page." : "Your free flights are private again.", "free");

        panel.Children.Add(Ui.Card(
            Ui.Text("Fly anything, anywhere, in your own fleet, with the cabin crew and ATC as on airline flights. Free flights have their own logbook and hours, and never count towards your airline hours, rank or ratings.", true),
            Ui.Spread(16, null,
                Ui.Fact("Free flight hours", $"{free.Hours:0.0}", null, 26),
                Ui.Fact("Free flights", free.Logbook.Count.ToString(), null, 26),
                Ui.Fact("Your fleet", free.Fleet.Count.ToString(), null, 26)),
            share,
            Ui.Text(free.FlightsHidden
                ? "You hide your flights from others in your settings, so they stay private either way. While you fly, you're not on the live map."
                : "Others see each flight's date, callsign, airports, aircraft type, time and landing, never your notes. While you fly, the flight shows on the live map.", true)));

        // The form replaces a saved flight's card only while `_freeEditing` is set. An open
        // airline booking or an empty fleet blocks the form even when editing, since those
        // branches come first.
        if (free.Flight is { } live && !_freeEditing)
            panel.Children.Add(FreeFlightCard(free, live));
        else if (free.HasBooking)
            panel.Children.Add(Ui.Card(Ui.SubTitle("Plan a flight"),
                Ui.Text("You have an airline booking open. Fly it or cancel it first: you can have one flight at a time.", true)));
        else if (free.Fleet.Count == 0)
            panel.Children.Add(Ui.Card(Ui.SubTitle("Plan a flight"),
                Ui.Text("Start by adding an aircraft to your fleet below. Each flight then starts by choosing one.", true)));
        else
            panel.Children.Add(FreeFormCard(free));

        // The fleet card is added in every branch, so an empty fleet can still be filled from
        // here.
        panel.Children.Add(FreeFleetCard(free));

        // Each logbook row shows `Arrived` in place of the planned destination when `Arrived` is
        // non-empty, and a dash for a missing landing rate.
        panel.Children.Add(Ui.Card(Ui.SubTitle("Free flight logbook"),
            free.Logbook.Count == 0 ? Ui.Text("Your free flights appear here once flown.", true) : Ui.Table(
                ["Date", "Flight", "Route", "Aircraft", "Time", "Landing"],
                free.Logbook.Select(l => new object[]
                {
                    l.Date, l.Flight, l.From + " to " + (l.Arrived.Length > 0 ? l.Arrived : l.To),
                    l.Aircraft + " " + l.Type, Ui.Time(l.Minutes),
                    l.LandingFpm is { } t ? $"{t} fpm" : "–",
                }), 1.2, 1.2, 1.6, 1.6, 1, 1)));
        return panel;
    }

    /// The SimBrief planner pre-filled with this flight's own numbers, so there's
    /// nothing to copy across.
    static string FreeSimbriefUrl(FreeForm f, FreeAircraft? a)
    {
        // Fields with empty values are left out of the query rather than sent blank. For example,
        // a form with only From "EGLL" and To "LFPG" gives `orig=EGLL&dest=LFPG`.
        var query = new List<string>();
        void Put(string key, string value)
        {
            // Each value is percent-escaped, so spaces or symbols in a typed field cannot break
            // the query string.
            if (value.Length > 0) query.Add(key + "=" + Uri.EscapeDataString(value));
        }

        Put("airline", f.AirlineIcao);
        Put("fltnum", f.FlightNumber);
        // The fleet aircraft's type and registration win over the form's copies; the form's are
        // used only when no aircraft was found.
        Put("type", a?.TypeCode ?? f.TypeCode);
        Put("reg", a?.Registration ?? f.Registration);
        Put("orig", f.From);
        Put("dest", f.To);
        Put("altn", f.Alternate);
        return "https://dispatch.simbrief.com/options/custom?" + string.Join("&", query);
    }

    /// A saved free flight: its plan, and the buttons to plan, track, change or cancel it.
    UIElement FreeFlightCard(FreeInfo info, FreeForm f)
    {
        // This is null when the flight's aircraft is no longer in the fleet. The Aircraft fact
        // then shows a dash, and the planner URL falls back to the form's own type and
        // registration.
        var aircraft = info.Fleet.FirstOrDefault(a => a.Id == f.AircraftId);
        var callsign = f.AirlineIcao + f.FlightNumber;
        // A flight counts as planned once it has a route or a cruise level. This choice decides
        // the wording, the button styles and the button order below.
        var planned = f.Route.Length > 0 || f.CruiseFt > 0;

        var body = new List<UIElement>
        {
            Ui.SubTitle(f.Status == "live" ? "Flying " + callsign : "Your flight: " + callsign),
            Ui.Spread(16, null,
                Ui.Fact("Route", f.From + " to " + f.To),
                Ui.Fact("Aircraft", aircraft is { } a ? a.Registration + " " + a.TypeCode : "–"),
                Ui.Fact("Cruise", f.CruiseFt > 0 ? $"{f.CruiseFt:N0} ft" : "–"),
                Ui.Fact("Load", f.Passengers is { } pax ? $"{pax} passengers" : "–")),
        };

        // Only the optional facts that are set are kept, so the sentence never carries empty
        // commas.
        var header = new[]
        {
            f.Alternate.Length > 0 ? $"Alternate {f.Alternate}" : "",
            f.BlockFuel is { } fuel ? $"block fuel {fuel:N0} {f.FuelUnits}" : "",
            f.DepartsAt.Length > 0 ? $"off blocks {f.DepartsAt} UTC" : "",
            f.Network != "offline" ? "on " + info.Networks.FirstOrDefault(n => n.Key == f.Network)?.Label + ", so our ATC stays off" : "",
        }.Where(s => s.Length > 0).ToList();
        // The first letter of the joined list is raised to upper case and a full stop is added.
        // For example, with only a departure time, "off blocks 1200 UTC" becomes "Off blocks 1200
        // UTC.".
        if (header.Count > 0) body.Add(Ui.Text(char.ToUpperInvariant(header[0][0]) + string.Join(", ", header).Substring(1) + ".", true));
        if (f.Route.Length > 0) body.Add(Ui.Text("Route: " + f.Route));
        // Once tracking has started, the card stops here. It offers no planning, change, cancel or
        // import actions for a flight being recorded.
        if (f.Status == "live")
        {
            body.Add(Ui.Text("The tracker is recording this flight. See the Flight screen."));
            body.Add(Ui.Row(Ui.Button("Go to Flight", () => _host.Show("flight"), "Small")));
            return Ui.Card([.. body]);
        }
        body.Add(Ui.Text(planned
            ? "Planned. Plan again any time before you start tracking."
            : "Next, plan it in SimBrief: it opens here with your flight filled in, and the plan comes back by itself.",
            !planned));

        // Before planning, this is the main button; after planning, it drops to a ghost style and
        // Track takes the main style.
        var planIt = Ui.Button(planned ? "Plan again in SimBrief" : "Plan in SimBrief",
            () => _host.OpenFreePlanner(f.Id, FreeSimbriefUrl(f, aircraft)), planned ? "SmallGhost" : "Pill");
        var track = Ui.Button("Track this flight", () => _host.Show("flight"), planned ? "Pill" : "SmallGhost");
        // Setting the flag and the draft makes the next build of the page show the form filled
        // with this flight instead of this card.
        var change = Ui.Button("Change", () =>
        {
            _freeEditing = true;
            _freeDraft = f;
            _host.Show("free");
        }, "SmallGhost");
        var cancel = Ui.Button("Cancel flight", () =>
        {
            // The server is asked to cancel only after the user confirms in the dialog.
            if (Dialog.Confirm(_host.Owner, "Cancel free flight", "Cancel this free flight?", "Cancel flight", "Keep it"))
                Act(() => _host.Api.CancelFreeAsync(f.Id), "Free flight cancelled.", "free");
        }, "SmallGhost");
        foreach (var b in new[] { planIt, track, change }) b.Margin = new Thickness(0, 10, 8, 0);
        cancel.Margin = new Thickness(0, 10, 0, 0);
        // The main action goes first: Plan before a plan exists, Track after one does.
        body.Add(planned ? Ui.Row(track, planIt, change, cancel) : Ui.Row(planIt, track, change, cancel));

        body.Add(FreeImportRow(info, f));
        body.Add(Ui.Text($"Plans from SimBrief: copyright © {DateTime.UtcNow.Year} SimBrief / Navigraph. Their details are deleted 3 days after the flight.", true));
        return Ui.Card([.. body]);
    }

    /// For a plan made on SimBrief's own site: type your alias once and
    /// bring the latest plan back here.
    UIElement FreeImportRow(FreeInfo info, FreeForm d)
    {
        var alias = "";
        // A missing file, or an `IOException` while reading it, leaves the alias box empty instead
        // of failing the page.
        try { alias = File.Exists(AppData.AliasFile) ? File.ReadAllText(AppData.AliasFile).Trim() : ""; }
        catch (IOException) { }

        var (linkPanel, aliasBox) = Short("Navigraph alias", alias, 64, 180);
        var import = Ui.Button("Import latest plan", () => Act(async () =>
        {
            // The alias is written to disk only after the import returns. If the import throws,
            // the file keeps its old alias.
            var found = await _host.Api.ImportFreeAsync(aliasBox.Text.Trim());
            Directory.CreateDirectory(AppData.Folder);
            File.WriteAllText(AppData.AliasFile, aliasBox.Text.Trim());

            // The plan's aircraft is matched to the fleet by registration; where it isn't
            // in the fleet, keep the one we had. Network, notes and the crew's names stay as typed.
            var f = found.Plan;
            // The imported registration is looked up in the fleet; when no aircraft matches, the
            // aircraft already on the flight is kept.
            var aircraft = info.Fleet.FirstOrDefault(a => a.Registration == f.Registration)?.Id ?? d.AircraftId;
            // The imported plan supplies everything else, but the flight's id stays the same, so a
            // save updates the existing flight instead of adding a second one.
            _freeDraft = f with
            {
                AircraftId = aircraft,
                Id = d.Id, Network = d.Network, Notes = d.Notes,
                AirlineName = d.AirlineName, RadioName = d.RadioName,
            };
            _freeEditing = true;
            // The details panel is forced open so the imported route and load are visible for
            // checking before saving.
            _freeMore = true;
        }, "Imported from SimBrief. Check it, then save.", "free"), "SmallGhost");
        import.VerticalAlignment = VerticalAlignment.Bottom;
        import.Margin = new Thickness(0, 0, 0, 12);

        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(Ui.Text("Already planned it on SimBrief's site?", italic: true));
        panel.Children.Add(Ui.Row(linkPanel, import));
        return panel;
    }

    /// <summary>
    /// Returns the labelled panel for layout and the box itself for reading, with the text length
    /// capped at `max`.
    /// </summary>
    static (StackPanel, TextBox) Short(string label, string value, int max, double width)
    {
        var box = new TextBox { Text = value, MaxLength = max, Width = width };
        // The label is also set as the box's automation name, so screen readers announce the field
        // by its label.
        AutomationProperties.SetName(box, label);
        var panel = new StackPanel { Margin = new Thickness(0, 0, 14, 12) };
        panel.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) });
        panel.Children.Add(box);
        return (panel, box);
    }

    /// <summary>
    /// Italic heading used for the numbered steps of the form.
    /// </summary>
    static TextBlock Step(string text)
    {
        var t = Ui.Text(text, italic: true);
        t.FontSize = 15;
        t.Margin = new Thickness(0, 14, 0, 8);
        return t;
    }

    /// Everything a free flight needs: where you fly, what you fly it in, the crew's
    /// airline, and the network. Details like route and load are optional, because
    /// SimBrief fills them in anyway.
    UIElement FreeFormCard(FreeInfo info)
    {
        // The draft wins over the saved flight, and both win over a blank form whose network is
        // "offline". A blank form has id 0 and no aircraft.
        var d = _freeDraft ?? info.Flight ?? new FreeForm(0, "", 0, "", "", "", "", "", "", "", "", 0, null, null, null, "", "", "offline", "", null, "", "");
        // The aircraft id is kept only if it is still in the fleet. Otherwise the first aircraft
        // with the same registration is used, and failing that the first aircraft. This needs a
        // non-empty fleet, which `FreeFlightAsync` checks before building the form.
        var aircraftId = d.AircraftId != 0 && info.Fleet.Any(a => a.Id == d.AircraftId) ? d.AircraftId
            : (info.Fleet.FirstOrDefault(a => a.Registration == d.Registration) ?? info.Fleet[0]).Id;
        // This cannot miss, because `aircraftId` was just taken from the fleet.
        var chosen = info.Fleet.First(a => a.Id == aircraftId);

        // Editing keeps what the flight has; a new flight takes the airline from
        // the chosen aircraft.
        var editing = _freeDraft != null || info.Flight != null;
        // The heading depends on whether a flight is saved, not on whether a draft exists.
        var body = new List<UIElement> { Ui.SubTitle(info.Flight == null ? "Plan a flight" : "Change your flight") };

        // 1, the aircraft: what you're flying, and as whom.
        body.Add(Step("1. Aircraft"));
        // The airline boxes show the flight's own values when editing, and the chosen aircraft's
        // defaults for a new flight.
        var (airlinePanel, airline) = Short("Airline", editing ? d.AirlineIcao : chosen.AirlineIcao, 3, 80);
        var (namePanel, airlineName) = Short("Airline name (the crew say)", editing ? d.AirlineName : chosen.AirlineName, 40, 200);
        var (radioPanel, radio) = Short("Radio callsign", editing ? d.RadioName : chosen.RadioName, 20, 140);
        // The chips update the captured `aircraftId` and `chosen` locals, and both save buttons
        // read `aircraftId` when clicked.
        body.Add(Ui.Row(info.Fleet.Select(a => Ui.Chip($"{a.Registration}, {a.TypeCode}",
            "freeac", a.Id == aircraftId, () =>
            {
                aircraftId = a.Id;
                chosen = a;
                if (!editing)
                {
                    // Setting these boxes raises their `TextChanged` handlers, so the callsign
                    // sentence updates as well.
                    airline.Text = chosen.AirlineIcao;
                    airlineName.Text = chosen.AirlineName;
                    radio.Text = chosen.RadioName;
                }
            })).ToArray()));

        // 2, where you fly and under what callsign.
        body.Add(Step("2. Route and callsign"));
        var (fromPanel, from) = Short("From", d.From, 4, 90);
        var (toPanel, to) = Short("To", d.To, 4, 90);
        var (altnPanel, alternate) = Short("Alternate", d.Alternate, 4, 90);
        var (numPanel, number) = Short("Flight number", d.FlightNumber, 5, 110);
        body.Add(Ui.Row(fromPanel, toPanel, altnPanel, airlinePanel, numPanel));
        var said = Ui.Text("", true);
        said.Margin = new Thickness(0, -4, 0, 4);
        body.Add(said);

        // 3, the optional details SimBrief fills in.
        body.Add(Step("3. Details (optional)"));
        body.Add(Ui.Text("Planning in SimBrief fills these in for you. Add them yourself if you'd rather not use it.", true));
        var more = new StackPanel();
        var (routePanel, route) = Ui.Field("Route", d.Route, 2000, null);
        routePanel.MaxWidth = 640;
        route.TextWrapping = TextWrapping.Wrap;
        more.Children.Add(routePanel);
        var (cruisePanel, cruise) = Short("Cruise (ft)", d.CruiseFt <= 0 ? "" : $"{d.CruiseFt}", 5, 100);
        var (paxPanel, pax) = Short("Passengers", d.Passengers?.ToString() ?? "", 4, 100);
        var (cargoPanel, cargo) = Short("Cargo (kg)", d.CargoKg?.ToString() ?? "", 6, 100);
        var (fuelPanel, fuel) = Short("Block fuel", d.BlockFuel?.ToString() ?? "", 7, 100);
        // Any unit other than "lbs" is shown and saved as "kgs".
        var units = d.FuelUnits == "lbs" ? "lbs" : "kgs";
        var unitPanel = new StackPanel { Margin = new Thickness(0, 0, 14, 12), VerticalAlignment = VerticalAlignment.Bottom };
        unitPanel.Children.Add(Ui.Row(Ui.Chip("kg", "freeunits", units == "kgs", () => units = "kgs"),
            Ui.Chip("lb", "freeunits", units == "lbs", () => units = "lbs")));
        more.Children.Add(Ui.Row(cruisePanel, paxPanel, cargoPanel, fuelPanel, unitPanel));
        var (departsPanel, departs) = Short("Off blocks (UTC)", d.DepartsAt, 16, 150);
        more.Children.Add(Ui.Row(departsPanel, namePanel, radioPanel));
        var (notesPanel, notes) = Ui.Field("Notes for yourself", d.Notes, 500, null);
        notesPanel.MaxWidth = 640;
        more.Children.Add(notesPanel);
        // The details open by themselves when any optional field already holds a value.
        var showMore = d.Route.Length > 0 || d.CruiseFt > 0 || d.Passengers != null || d.CargoKg != null || d.BlockFuel != null || d.DepartsAt.Length > 0 || d.Notes.Length > 0;
        // `_freeMore` outlives a rebuild, so a user who opened the details keeps them open.
        more.Visibility = _freeMore || showMore ? Visibility.Visible : Visibility.Collapsed;

        // The button is declared first so its own click handler can change its caption.
        Button? toggle = null;
        toggle = Ui.Button(more.Visibility == Visibility.Visible ? "Hide details" : "Show details: route, load, fuel, times, airline name", () =>
        {
            _freeMore = more.Visibility != Visibility.Visible;
            more.Visibility = _freeMore ? Visibility.Visible : Visibility.Collapsed;
            toggle!.Content = _freeMore ? "Hide details" : "Show details: route, load, fuel, times, airline name";
        }, "SmallGhost");
        toggle.Margin = new Thickness(0, 4, 0, 10);
        toggle.HorizontalAlignment = HorizontalAlignment.Left;
        body.Add(toggle);
        body.Add(more);

        // 4, the network: on one, its controllers handle your ATC.
        var network = d.Network.Length > 0 ? d.Network : "offline";
        body.Add(Step("4. Network"));
        body.Add(Ui.Row(info.Networks.Select(n => Ui.Chip(n.Label, "freenet", n.Key == network, () => { network = n.Key; sync(); })).ToArray()));
        body.Add(Ui.Text("On VATSIM, IVAO or PilotEdge their controllers look after you, so the tracker's ATC stays off.", true));

        void sync()
        {
            // For example, airline " xyz " and number "42" give "You'll be XYZ42", using the same
            // trimming and upper-casing the save applies.
            said.Text = $"You'll be {airline.Text.Trim().ToUpperInvariant()}{number.Text.Trim()}: \"{airlineName.Text}, {radio.Text}\" over the radio.";
        }

        foreach (var box in new[] { airline, number, radio, airlineName })
            box.TextChanged += (_, _) => sync();
        // This runs once here because `TextChanged` only fires on later edits.
        sync();

        var save = Ui.Button("Save and plan in SimBrief", () => Act(async () =>
        {
            // Empty numeric boxes are saved as null, except cruise, which is saved as 0. Input
            // that `Ui.Number` cannot read gives null, or 0 for cruise.
            await _host.Api.SetFreeAsync(d with
            {
                AircraftId = aircraftId,
                AirlineIcao = airline.Text.Trim().ToUpperInvariant(), FlightNumber = number.Text.Trim(),
                From = from.Text.Trim().ToUpperInvariant(), To = to.Text.Trim().ToUpperInvariant(), Alternate = alternate.Text.Trim().ToUpperInvariant(),
                CruiseFt = cruise.Text.Trim().Length == 0 ? 0 : Ui.Number(cruise.Text) ?? 0,
                Passengers = pax.Text.Trim().Length == 0 ? null : Ui.Number(pax.Text),
                CargoKg = cargo.Text.Trim().Length == 0 ? null : Ui.Number(cargo.Text), Route = route.Text.Trim(),
                BlockFuel = fuel.Text.Trim().Length == 0 ? null : Ui.Number(fuel.Text), FuelUnits = units, DepartsAt = departs.Text.Trim(),
                Network = network, Notes = notes.Text.Trim(), AirlineName = airlineName.Text.Trim(), RadioName = radio.Text.Trim(),
            }, aircraftId);
            // The editing state is cleared only after the save call returns, so a failed save
            // leaves the form's state as it was.
            _freeEditing = false;
            _freeDraft = null;
            // The planner files the plan where the saved flight is, so it opens on the flight as the site holds it.
            if ((await _host.Api.FreeAsync()).Flight is { } saved)
                _host.OpenFreePlanner(saved.Id, FreeSimbriefUrl(saved, info.Fleet.FirstOrDefault(a => a.Id == saved.AircraftId)));
        }, "Free flight saved. Plan it in SimBrief; we'll pick it up from there.", "free"), "Pill");

        // Dropping the draft discards everything typed; the page is then shown again from the
        // saved state.
        var cancelEdit = Ui.Button(info.Flight == null ? "Start again" : "Keep it as it was", () =>
        {
            _freeEditing = false;
            _freeDraft = null;
            _host.Show("free");
        }, "Ghost");

        // This saves the same record as the main button, but does not open the planner afterwards.
        var saveWithout = Ui.Button(info.Flight == null ? "Save without a plan" : "Save changes", () => Act(async () =>
        {
            await _host.Api.SetFreeAsync(d with
            {
                AircraftId = aircraftId,
                AirlineIcao = airline.Text.Trim().ToUpperInvariant(), FlightNumber = number.Text.Trim(),
                From = from.Text.Trim().ToUpperInvariant(), To = to.Text.Trim().ToUpperInvariant(), Alternate = alternate.Text.Trim().ToUpperInvariant(),
                CruiseFt = cruise.Text.Trim().Length == 0 ? 0 : Ui.Number(cruise.Text) ?? 0,
                Passengers = pax.Text.Trim().Length == 0 ? null : Ui.Number(pax.Text),
                CargoKg = cargo.Text.Trim().Length == 0 ? null : Ui.Number(cargo.Text), Route = route.Text.Trim(),
                BlockFuel = fuel.Text.Trim().Length == 0 ? null : Ui.Number(fuel.Text), FuelUnits = units, DepartsAt = departs.Text.Trim(),
                Network = network, Notes = notes.Text.Trim(), AirlineName = airlineName.Text.Trim(), RadioName = radio.Text.Trim(),
            }, aircraftId);
            _freeEditing = false;
            _freeDraft = null;
        }, info.Flight == null ? "Saved: plan it in SimBrief when you're ready." : "Saved.", "free"), "Ghost");

        save.Margin = new Thickness(0, 16, 10, 0);
        saveWithout.Margin = new Thickness(0, 16, 10, 0);
        cancelEdit.Margin = new Thickness(0, 16, 0, 0);
        body.Add(Ui.Row(save, saveWithout, cancelEdit));
        // The import row gets the form's current draft, so an import keeps this flight's id,
        // network, notes and names.
        body.Add(FreeImportRow(info, d));
        body.Add(Ui.Text($"Plans from SimBrief: copyright © {DateTime.UtcNow.Year} SimBrief / Navigraph. Their details are deleted 3 days after the flight.", true));
        return Ui.Card([.. body]);
    }
}
