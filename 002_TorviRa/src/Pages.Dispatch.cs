/*
 * Builds WPF pages for a partial Pages class: a free-flight fleet card, the dispatch page for
 * booking legs, the alerts page and a list of live flights. Each page method awaits data from
 * _host.Api, then assembles StackPanels, Ui cards and tables. Buttons either hand a call to Act
 * with a message and a page name, or call _host.Show to rebuild a page. Fields carry choices
 * across rebuilds: _freeAdding keeps the add form open, _aircraftId and _length pick the aircraft
 * and leg length, and _departure holds the departure box that Book reads.
 */
using System.Windows;
using System.Windows.Controls;
using TorviRa.Core;

namespace TorviRa;

public sealed partial class Pages
{
    /// <summary>
    /// Shows the fleet as a table with a Remove button per aircraft, or a hint when the fleet is
    /// empty, followed by the add-aircraft form.
    /// </summary>
    UIElement FreeFleetCard(FreeInfo info)
    {
        var items = new List<UIElement> { Ui.SubTitle("Your fleet") };

        if (info.Fleet.Count > 0)
            items.Add(Ui.Table(new[] { "Aircraft", "Type", "Airline", "" },
                info.Fleet.Select(a => new object[]
                {
                    a.Registration,
                    a.TypeName.Length > 0 ? a.TypeCode + " " + a.TypeName : a.TypeCode,
                    string.Join(" ", new[] { a.AirlineIcao, a.AirlineName }.Where(s => s.Length > 0)),
                    Ui.Button("Remove", () => Act(() => _host.Api.RemoveFreeAircraftAsync(a.Id), "Removed from your fleet.", "free"), "SmallGhost"),
                }).ToArray(), [1.4, 2, 2, 1]));
        else
            items.Add(Ui.Text("Add the aircraft you fly. Each flight then starts by picking one.", muted: true));

        // The form is forced open when the fleet is empty, because the button that toggles it is
        // only added when there is at least one aircraft.
        var form = new StackPanel { Visibility = _freeAdding || info.Fleet.Count == 0 ? Visibility.Visible : Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
        var (regPanel, reg) = Short("Registration", "", 12, 110);
        var (typePanel, type) = Short("Type (ICAO)", "", 4, 90);
        var (typeNamePanel, typeName) = Short("Type name", "", 60, 180);
        form.Children.Add(Ui.Row(regPanel, typePanel, typeNamePanel));
        var (icaoPanel, icao) = Short("Airline code", "", 3, 90);
        var (airlineNamePanel, airlineName) = Short("Airline name", "", 40, 180);
        var (radioPanel, radio) = Short("Radio callsign", "", 20, 140);
        form.Children.Add(Ui.Row(icaoPanel, airlineNamePanel, radioPanel));
        form.Children.Add(Ui.Text("Only the registration and type are needed. The airline fills in each flight's callsign: BAW and Speedbird make \"Speedbird one two three\".", muted: true));
        var save = Ui.Button("Add to my fleet", () => Act(async () =>
        {
            // A new aircraft is sent with a null first argument and an id of 0, and every field is
            // trimmed first.
            await _host.Api.SaveFreeAircraftAsync(null, new FreeAircraft(0, reg.Text.Trim(), type.Text.Trim(), typeName.Text.Trim(),
                icao.Text.Trim(), airlineName.Text.Trim(), radio.Text.Trim()));
            // This is reached only if the save call returns without throwing, so a failed save
            // leaves the form in whatever state it was.
            _freeAdding = false;
        }, "Added to your fleet.", "free"));
        save.Margin = new Thickness(0, 10, 0, 0);
        form.Children.Add(save);

        if (info.Fleet.Count > 0)
        {
            // Declared before assignment so the click handler can change the label of the button
            // it belongs to; it is set before any click can happen, hence the null-forgiving
            // operator.
            Button? open = null;
            open = Ui.Button(_freeAdding ? "Cancel" : "Add an aircraft", () =>
            {
                // The flag is taken from the form's current visibility rather than flipped on its
                // own, so the flag and the form cannot drift apart: a visible form becomes hidden
                // with the label Add an aircraft, and a hidden one opens with Cancel.
                _freeAdding = form.Visibility != Visibility.Visible;
                form.Visibility = _freeAdding ? Visibility.Visible : Visibility.Collapsed;
                open!.Content = _freeAdding ? "Cancel" : "Add an aircraft";
            }, "SmallGhost");
            open.HorizontalAlignment = HorizontalAlignment.Left;
            open.Margin = new Thickness(0, 10, 0, 0);
            items.Add(open);
        }
        items.Add(form);
        return Ui.Card(items.ToArray());
    }

    // Dispatch: book the aircraft you're at, plan it, fly it.

    public async Task<UIElement> DispatchAsync()
    {
        var d = await _host.Api.DispatchAsync();
        // Cleared so Book never reads the departure box of an earlier build of this page.
        _departure = null;
        var page = new StackPanel();
        page.Children.Add(Ui.Title("Dispatch"));
        page.Children.Add(Ui.Text($"You're at {d.At}. Pick an aircraft, book a leg, plan it in SimBrief, fly it and report it.", muted: true));

        var b = d.Booking;
        if (b is not null)
        {
            var card = new List<UIElement>
            {
                Ui.SubTitle($"Your booking: {b.Flight}"),
                Ui.Text($"{b.From} {b.FromName} to {b.To} {b.ToName}"),
                Ui.Text($"{b.Aircraft}, {b.TypeName}. {b.DistanceNm:N0} nm, about {Ui.Time(b.Estimate)}.", muted: true),
            };
            // Departure and arrival times appear only when the booking has a non-empty departure
            // time.
            if (b.DepartsUtc != "")
                card.Add(Ui.Text($"Departing {b.DepartsUtc} UTC, due in at {b.ArrivesUtc} UTC.", small: true));
            if (b.Kind == "check")
                card.Add(Ui.Text($"This is your check ride. Fly a {b.TypeName} in the sim, with the tracker on. {b.Limits}", small: true));
            else if (b.Kind == "ferry")
                card.Add(Ui.Text("Ferry flight: this takes the aircraft for its maintenance check.", small: true));

            // A reported booking only waits, a flying one points to the Flight screen, and any
            // other status gets the planning and booking actions.
            if (b.Status == "reported")
                card.Add(Ui.Text("Your report is waiting for staff. Your hours count once it's accepted."));
            else if (b.Status == "flying")
                card.Add(Ui.Text("The tracker is recording this flight. See the Flight screen."));
            else
            {
                card.Add(Ui.Text("SimBrief asks you to sign in with your own account the first time. Your plan appears here when it's done.", muted: true));
                var row = new List<UIElement>
                {
                    Ui.Button(b.Plan is null ? "Plan in SimBrief" : "Plan again in SimBrief", () => _host.OpenPlanner(b), "Small"),
                    Ui.Button("Track this flight", () => _host.Show("flight"), "SmallGhost"),
                };
                // Check rides get no hand report option, matching the note above that a check ride
                // must be tracked.
                if (b.Kind != "check")
                    row.Add(Ui.Button("Report by hand", () => ReportWindow.Open(_host, b), "SmallGhost"));
                row.Add(Ui.Button("Cancel booking", () =>
                {
                    // The cancel call runs only if the user confirms in the dialog.
                    if (Dialog.Confirm(_host.Owner, "Cancel booking", "Cancel this booking and free the aircraft?", "Cancel booking", "Keep booking"))
                        Act(() => _host.Api.CancelBookingAsync(b.Id), "Booking cancelled.", "dispatch");
                }, "SmallGhost"));
                card.Add(Ui.Row(row.ToArray()));
            }
            page.Children.Add(Ui.Card(card.ToArray()));

            // The plan card stays visible for every status except reported, including while
            // flying.
            if (b.Status != "reported")
                page.Children.Add(PlanCard(b));
        }
        else
        {
            // The pattern binds ferries only when the list is non-null and has at least one entry.
            // A Book button appears only for ferries whose aircraft is here; Book passes no route
            // id, and reads the departure box from the legs card if one was built further down
            // this page, else an empty string.
            if (d.Ferries is { Count: > 0 } ferries)
                page.Children.Add(Ui.Card(
                    Ui.SubTitle("Ferry flights needed"),
                    Ui.Text("These aircraft are due a maintenance check and need taking to a hub. You're rated on them.", muted: true),
                    Ui.Table(new[] { "Aircraft", "Ferry leg", "Distance", "About", "" },
                        ferries.Select(f => new object[]
                        {
                            f.Registration + " " + f.Type,
                            $"{f.At} to {f.To} {f.ToName}" + (f.To == f.Hub ? "" : " (on the way to " + f.Hub + ")"),
                            $"{f.DistanceNm:N0} nm",
                            Ui.Time(f.Minutes),
                            f.Here ? Ui.Button("Book", () => Book(f.Id, f.To)) : "Move to " + f.At + " first",
                        }).ToArray(), [1.6, 4, 1, 1, 1.4])));

            var card = new List<UIElement> { Ui.SubTitle($"Aircraft at {d.At}") };
            if (d.Here.Count == 0)
                card.Add(Ui.Text("No aircraft you can fly are here right now.", muted: true));
            else
            {
                // chosen is null when no chip has been picked or the stored id is not among the
                // aircraft here, so legs are listed only after a chip is clicked, which stores the
                // id and rebuilds the page.
                var chosen = d.Here.FirstOrDefault(a => a.Id == _aircraftId);
                card.Add(Ui.Row(d.Here.Select(a => Ui.Chip(a.Registration + " " + a.Type + (a.IsCheck ? " (check ride)" : ""),
                    "aircraft", a.Id == _aircraftId, () =>
                {
                    _aircraftId = a.Id;
                    _host.Show("dispatch");
                })).ToArray()));
                if (chosen is not null)
                    card.AddRange(await LegsAsync(d, chosen));
            }
            page.Children.Add(Ui.Card(card.ToArray()));

            var moving = new List<UIElement> { Ui.SubTitle("Move somewhere else") };
            if (d.Elsewhere.Count > 0)
                moving.Add(Ui.Text("Aircraft you can fly elsewhere: " +
                    string.Join(", ", d.Elsewhere.Select(a => $"{a.Registration} {a.Type} at {a.At}")), muted: true));
            // A NextJump value means the move is still on cooldown, so only the time it ends is
            // shown, in local time; otherwise the move field and button appear.
            if (d.NextJump is { } t)
                moving.Add(Ui.Text($"You can move again after {t.ToLocalTime():d MMM, HH:mm}.", muted: true));
            else
            {
                var (moveField, box) = Ui.Field("Travel free to (airport code)", "", 16,
                    $"Moves you, not an aircraft. You can do this once every {d.JumpHours} hours.");
                moving.Add(moveField);
                moving.Add(Ui.Row(Ui.Button("Move me", () => Act(() => _host.Api.JumpAsync(box.Text.Trim()), "You have moved.", "dispatch"), "SmallGhost")));
            }
            page.Children.Add(Ui.Card(moving.ToArray()));
        }

        if (d.Reports.Count > 0)
        {
            var recent = new List<UIElement> { Ui.SubTitle("Your recent reports") };
            // Each report shows as waiting for staff when its status is review, and as not
            // accepted for any other status, with the staff reply appended when there is one.
            recent.AddRange(d.Reports.Select(r => Ui.Text(
                $"{r.Flight}, {r.From} to {r.To}: " +
                (r.Status == "review" ? "waiting for staff" : "not accepted" + (r.Reply == "" ? "" : ". " + r.Reply)))));
            page.Children.Add(Ui.Card(recent.ToArray()));
        }
        return page;
    }

    /// <summary>
    /// Fetches legs for the chosen aircraft at the current _length and builds the card body: length
    /// chips, a departure field, the leg table and a free destination field. Every Book button here
    /// uses the departure box that DepartureField stores.
    /// </summary>
    async Task<List<UIElement>> LegsAsync(DispatchInfo d, AircraftChoice aircraft)
    {
        var list = await _host.Api.LegsAsync(aircraft.Id, _length);
        var kinds = new Dictionary<string, string>
        {
            ["route"] = "Regular route", ["hub"] = "Home hub", ["towards"] = "Towards home",
        };

        var card = new List<UIElement>
        {
            Ui.SubTitle($"Where to from {d.At} in {aircraft.Registration}?"),
            Ui.Row(d.Lengths.Select(l => Ui.Chip(l.Label, "length", l.Key == _length, () =>
            {
                _length = l.Key;
                _host.Show("dispatch");
            })).ToArray()),
        };
        // Inserted at index 1 so the check ride note sits between the subtitle and the length
        // chips.
        if (aircraft.IsCheck)
            card.Insert(1, Ui.Text($"You aren't rated on the {aircraft.Type} yet, so booking this makes it your check ride. " +
                $"It must be tracked, flying a {aircraft.TypeName} in the sim.", small: true));

        if (list.Legs.Count == 0)
        {
            card.Add(Ui.Text("No airports suit this aircraft at this length. Try another length, or choose your own below.", muted: true));
            // With no legs the departure field still appears, so a destination typed below can be
            // booked with a departure time.
            card.Add(DepartureField());
        }
        else
        {
            card.Add(Ui.Table(new[] { "Destination", "Distance", "About", "" },
                list.Legs.Select(l => new object[]
                {
                    l.To + " " + l.Name + (kinds.TryGetValue(l.Kind, out var k) ? " (" + k + ")" : ""),
                    $"{l.DistanceNm:N0} nm", Ui.Time(l.Minutes),
                    Ui.Button("Book", () => Book(aircraft.Id, l.To, l.RouteId)),
                }).ToArray(), [4, 1, 1, 1]));
            // Inserted just before the last item, the table, so the departure field sits above it:
            // with subtitle, chips and table the index is 2, and with the check note as well it is
            // 3.
            card.Insert(card.Count - 1, DepartureField());
            card.Add(Ui.Row(Ui.Button("Show different legs", () => _host.Show("dispatch"), "SmallGhost")));
        }

        // The free destination field is always added, with the reach and minimum runway from the
        // leg list shown as its hint; its Book call sends no route id.
        var (f, box) = Ui.Field("Or choose your own destination (airport code)", "", 16,
            $"Within {list.ReachNm:N0} nm, with a runway of at least {list.MinRunwayFt:N0} ft.");
        card.Add(f);
        card.Add(Ui.Row(Ui.Button("Book it", () => Book(aircraft.Id, box.Text.Trim()), "SmallGhost")));
        return card;
    }

    UIElement DepartureField()
    {
        // The suggested departure starts 30 minutes from now in UTC.
        var suggested = DateTime.UtcNow.AddMinutes(30);
        // Adds the minutes needed to reach the next multiple of five, leaving exact multiples
        // alone: minute 12 gives 4 - 16 % 5 = 3, so 15; minute 15 gives 4 - 19 % 5 = 0, so 15;
        // minute 11 gives 4, so 15. Seconds are kept but the box shows only hours and minutes.
        suggested = suggested.AddMinutes(4 - (suggested.Minute + 4) % 5);   // round up to five minutes
        var (f, box) = Ui.Field("Departure time (UTC)", suggested.ToString("HH:mm"), 5,
            $"It's {DateTime.UtcNow:HH:mm} UTC now. Your flight's logged as early or late against this, " +
            "from when you first move to when you park.");
        // The box is kept in a field so Book, which runs from a button click long after this
        // returns, can read the time typed into it.
        _departure = box;
        return f;
    }

    void Book(int aircraftId, string to, int? routeId = null)
    {
        // With no departure box on the page, an empty string is sent as the departure.
        var departure = _departure?.Text.Trim() ?? "";
        _aircraftId = null;     // back to your aircraft once you've booked
        Act(() => _host.Api.BookAsync(aircraftId, to, routeId, departure), "Booked. Plan it in SimBrief, then track it.", "dispatch");
    }

    // Alerts

    public async Task<UIElement> NotificationsAsync()
    {
        var n = await _host.Api.NotificationsAsync();
        var page = new StackPanel();
        page.Children.Add(Ui.Title("Alerts"));
        if (n.Notifications.Count == 0)
            page.Children.Add(Ui.Text("Nothing yet. Flight results and staff replies appear here.", muted: true));

        foreach (var note in n.Notifications)
            page.Children.Add(Ui.Card(
                Ui.Text(note.Title, small: true),
                Ui.Text(note.Body),
                Ui.Text(note.At.ToLocalTime().ToString("d MMM yyyy, HH:mm"), muted: true)));

        // Alerts are marked read only after the list has been fetched and the cards built, so
        // unread ones still show this time; the call and the refresh happen only when at least one
        // alert is unread.
        if (n.Notifications.Any(x => !x.Read))
        {
            await _host.Api.ReadNotificationsAsync();
            await _host.RefreshMeAsync();
        }
        return page;
    }

    // Live map

    /// <summary>
    /// A list of who's flying, and a link to the map itself, which opens on
    /// the website.
    /// </summary>
    public async Task<UIElement> LiveAsync()
    {
        var list = await _host.Api.LiveMapAsync();
        var page = new StackPanel();
        page.Children.Add(Ui.Title("Live map"));
        page.Children.Add(Ui.Text("Flights being tracked right now. The map itself opens on the website.", muted: true));
        page.Children.Add(Ui.Row(
            Ui.Button("Open the live map", () => _host.OpenSite("/airline/map")),
            Ui.Button("Refresh", () => _host.Show("map"), "SmallGhost")));

        page.Children.Add(Ui.Card(list.Flights.Count == 0
            ? Ui.Text("Nobody's flying right now.", muted: true)
            : Ui.Table(new[] { "Flight", "Route", "Aircraft", "Now", "" },
                list.Flights.Select(f => new object[]
                {
                    f.Name == null ? f.Flight : f.Flight + ", " + f.Name,
                    f.From + " to " + f.To,
                    f.Free ? f.Aircraft + " (free flight)" : f.Aircraft,
                    $"{f.Phase}. {f.AltFt:N0} ft, {f.SpeedKt:N0} kt",
                    f.Free ? "" : Ui.Button("View", () => _host.OpenSite("/airline/flights/" + f.Id), "SmallGhost"),
                }).ToArray(), [3, 2, 3, 4, 2])));
        return page;
    }
}
