/*
 * Builds the schedule planner page and the view shown after a flight ends. The planner keeps its
 * state in fields such as the departure time, chosen aircraft, draft legs and options, so it
 * survives each rebuild of the page. Every edit first copies typed ground times back into the
 * draft with ReadTurns, then asks the host to show the schedule page again. The rebuilt page
 * requests a fresh preview of the draft from the API, and confirming sends that same draft.
 * FlightCompleteAsync returns a free-flight card when the result status is "logged", and otherwise
 * a report view filled from API calls that may fail quietly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Globalization;
using TorviRa.Core;

namespace TorviRa;

public sealed partial class Pages
{
    private async Task ScheduleBuilderAsync(StackPanel page, ScheduleInfo info)
    {
        // A departure already in the past, including the default value set after a confirm, is
        // moved to the next whole hour. For example, at 14:37 UTC it adds one hour to get 15:37
        // and drops the minutes, giving 15:00, which is still later than now.
        if (_scheduleAt < DateTime.UtcNow)
        {
            var soon = DateTime.UtcNow.AddHours(1);
            _scheduleAt = new DateTime(soon.Year, soon.Month, soon.Day, soon.Hour, 0, 0, DateTimeKind.Utc);
            // Resetting the month makes DeparturePicker recompute it from the new departure, so
            // the calendar opens on the right month.
            _scheduleMonth = default;
        }
        // A remembered aircraft that is no longer offered falls back to the first one in the list.
        if (!info.Aircraft.Any(a => a.Id == _scheduleAircraft))
        {
            _scheduleAircraft = info.Aircraft[0].Id;
        }

        page.Children.Add(Ui.Card(
            Ui.SubTitle("Start from " + info.At),
            Ui.Text(
                "One aircraft flies the whole schedule. It needs to be one you're already rated on, as check rides are flown on their own.",
                muted: true),
            Ui.Row(info.Aircraft.Select(a => Ui.Chip(
                a.Registration + ", " + a.Type,
                "scheduleaircraft",
                a.Id == _scheduleAircraft,
                () => { _scheduleAircraft = a.Id; _schedulePreview = null; })).ToArray()),
            DeparturePicker(info.LeadDays)));

        var (daysField, daysBox) = Ui.Field(
            $"How many days (up to {info.MaxDays})", _scheduleDays, 2);
        var interimChoice = new CheckBox
        {
            Content = new TextBlock
            {
                Text = "If the aircraft reaches its maintenance limit, stop at a hub for interim " +
                    "maintenance, so the schedule can run its full length. It takes 12 hours, plus " +
                    "the time to get the next flight ready",
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 620,
            },
            IsChecked = _scheduleInterim,
            Margin = new Thickness(0, 0, 0, 10),
        };
        // The choice is saved on click, so a rebuild triggered by any other control keeps it.
        interimChoice.Click += (_, _) => _scheduleInterim = interimChoice.IsChecked == true;
        page.Children.Add(Ui.Card(
            Ui.SubTitle("Generate one for me"),
            Ui.Text("Plans flights from your first departure, with up to 12 hours on duty, then a 10 hour layover. It aims to finish back where it started. You can change it afterwards.",
                muted: true),
            Ui.Row([.. new[] { new LengthChoice("any", "Any length") }
                .Concat(info.Lengths)
                .Select(l => Ui.Chip(l.Label, "schedulelength", l.Key == _scheduleLength,
                    () => _scheduleLength = l.Key))]),
            daysField,
            interimChoice,
            Ui.Row(Ui.Button(
                _scheduleDraft.Count > 0 ? "Generate again" : "Generate",
                () =>
                {
                    // The typed day count is saved before the async call, so it is still in the
                    // box when the page is rebuilt.
                    _scheduleDays = daysBox.Text.Trim();
                    Act(async () =>
                    {
                        // Text that doesn't parse leaves days at 0, and that value is sent as is.
                        _ = int.TryParse(_scheduleDays, out var days);
                        var made = await _host.Api.ScheduleGenerateAsync(
                            _scheduleAircraft, _scheduleStart, days, _scheduleLength, _scheduleInterim);
                        // The generated legs replace the whole draft, including any turns typed
                        // earlier.
                        _scheduleDraft = made.Input;
                    }, then: "schedule");
                }, "Small"))));

        // A preview is requested on every render while the draft has legs. On an API error, the
        // message is shown and preview stays null, so the table, the totals and the Confirm button
        // are all left out.
        SchedulePreview? preview = null;
        if (_scheduleDraft.Count > 0)
        {
            try
            {
                preview = await _host.Api.SchedulePreviewAsync(_scheduleAircraft, _scheduleStart, _scheduleDraft);
            }
            catch (ApiException error)
            {
                page.Children.Add(Ui.Card(Ui.Text(error.Message)));
            }
        }
        _schedulePreview = preview;

        var rows = new List<UIElement> { Ui.SubTitle("Your schedule") };
        var turnBoxes = new Dictionary<int, TextBox>();
        if (preview is { Legs.Count: > 0 })
        {
            rows.Add(Ui.Table(
                ["", "Route", "Leaves", "Arrives", "Minutes on the ground before", ""],
                preview.Legs.Select((l, i) =>
                {
                    UIElement before = Ui.Text("");
                    // Seq is 1-based, so leg 3 maps to draft index 2. The first leg has no
                    // ground-time box because it leaves at the chosen departure time.
                    var draftIndex = l.Seq - 1;
                    if (draftIndex > 0)
                    {
                        var box = new TextBox
                        {
                            Text = l.Turn.ToString(CultureInfo.InvariantCulture),
                            MaxLength = 5,
                            Width = 80,
                            HorizontalAlignment = HorizontalAlignment.Left,
                        };
                        System.Windows.Automation.AutomationProperties.SetName(box,
                            $"Minutes on the ground before leg {l.Seq}, at least {l.MinTurn}");
                        // Boxes are keyed by draft index, so ReadTurns can write each typed value
                        // back to the matching draft leg.
                        turnBoxes[draftIndex] = box;
                        var note = Ui.Text($"At least {l.MinTurn}", muted: true);
                        note.FontSize = 12;
                        var stacked = new StackPanel { Children = { box, note } };
                        // The checkbox also appears when interim maintenance is already set but no
                        // longer offered, so it can still be cleared.
                        if (l.CanInterim || l.Interim)
                        {
                            var stop = new CheckBox
                            {
                                Content = "Interim maintenance",
                                IsChecked = l.Interim,
                                Margin = new Thickness(0, 4, 0, 0),
                            };
                            stop.Click += (_, _) =>
                            {
                                // Typed turns are read first so the other legs keep theirs. This
                                // leg's turn is then set to null, so the value in its own box is
                                // dropped when interim maintenance is switched.
                                ReadTurns(turnBoxes);
                                _scheduleDraft[draftIndex].Interim = stop.IsChecked == true;
                                _scheduleDraft[draftIndex].Turn = null;
                                _host.Show("schedule");
                            };
                            stacked.Children.Add(stop);
                        }
                        before = stacked;
                    }
                    var dist = Ui.Text($"{l.DistanceNm:N0} nm, {Ui.Time(l.BlockMinutes)}", muted: true);
                    dist.FontSize = 12;
                    var at = draftIndex;
                    return new object[]
                    {
                        l.Seq.ToString(),
                        new StackPanel { Children = { Ui.Text(l.From + " to " + l.To), dist } },
                        l.Departs,
                        l.Arrives,
                        before,
                        Ui.Button("Remove", () =>
                        {
                            ReadTurns(turnBoxes);
                            // Removes this leg from the draft by position. The legs after it shift
                            // down one index.
                            _scheduleDraft.RemoveAt(at);
                            _host.Show("schedule");
                        }, "SmallGhost"),
                    };
                }), [1, 3, 3, 3, 3, 2]));
            rows.Add(Ui.Text(
                $"{preview.DistanceNm:N0} nm and {preview.Hours:0.#} hours in total, ending {preview.Ends} UTC. " +
                "Ground time allows for passengers and fuel, which depend on the aircraft and the next leg, and starts with a 20 minute break on top. Changing one moves every leg after it.",
                muted: true));
        }
        else
        {
            rows.Add(Ui.Text("No legs yet. Generate one above, or add your first destination below.", muted: true));
        }
        // Problems and warnings are shown the same way, but only problems hide the Confirm button.
        foreach (var problem in (preview?.Problems ?? []).Concat(preview?.Warnings ?? []))
        {
            rows.Add(Ui.Text(problem, bold: true));
        }
        var (addField, addBox) = Ui.Field("Next airport (ICAO code)", "", 4);
        var editRow = new List<UIElement>
        {
            Ui.Button("Add leg", () =>
            {
                ReadTurns(turnBoxes);
                // The new leg carries only its destination, trimmed and upper-cased. Its times
                // come from the next preview.
                _scheduleDraft.Add(new ScheduleDraftLeg { To = addBox.Text.Trim().ToUpperInvariant() });
                _host.Show("schedule");
            }, "SmallGhost"),
        };
        if (_scheduleDraft.Count > 0)
        {
            editRow.Add(Ui.Button("Remove last leg", () =>
            {
                ReadTurns(turnBoxes);
                _scheduleDraft.RemoveAt(_scheduleDraft.Count - 1);
                _host.Show("schedule");
            }, "SmallGhost"));
        }
        if (preview is { Legs.Count: > 0 })
        {
            editRow.Add(Ui.Button("Update times", () =>
            {
                ReadTurns(turnBoxes);
                _host.Show("schedule");
            }, "SmallGhost"));
            // Clear doesn't call ReadTurns, because the whole draft is discarded.
            editRow.Add(Ui.Button("Clear", () =>
            {
                _scheduleDraft = [];
                _host.Show("schedule");
            }, "SmallGhost"));
        }
        rows.Add(addField);
        rows.Add(Ui.Row([.. editRow]));
        // Confirm is offered only when the preview has legs and no problems.
        if (preview is { Legs.Count: > 0, Problems.Count: 0 })
        {
            rows.Add(Ui.Row(Ui.Button(
                "Confirm schedule",
                () =>
                {
                    // Turns typed since the last preview go into the draft that is confirmed, even
                    // though they haven't been checked. The dialog text asks the user to press
                    // Update times first.
                    ReadTurns(turnBoxes);
                    if (Dialog.Confirm(_host.Owner, "Confirm schedule",
                        "Lock these times and hold the aircraft until the schedule ends? " +
                        "You won't be able to change them, or book anything else, unless " +
                        "you cancel the schedule. If you change a time here, press Update " +
                        "times first to check it.", "Confirm", "Not yet", false))
                    {
                        Act(async () =>
                        {
                            await _host.Api.ScheduleConfirmAsync(_scheduleAircraft, _scheduleStart, _scheduleDraft);
                            _scheduleDraft = [];
                            // Setting the departure to default makes the next render pick a new
                            // one, as handled at the top of this method.
                            _scheduleAt = default;
                        },
                        "Schedule confirmed. Your first leg is in Dispatch.", "schedule");
                        // This runs right after Act is called, outside its callback.
                        _scheduleMonth = default;
                    }
                }, "Pill")));
        }
        page.Children.Add(Ui.Card([.. rows]));
    }

    private UIElement DeparturePicker(int leadDays)
    {
        // Departures are limited to today through today plus leadDays, all in UTC. With leadDays
        // 14, a day picked on the 1st can be as late as the 15th.
        var today = DateTime.UtcNow.Date;
        var last = today.AddDays(leadDays);
        // The month is computed only when it's unset, so moving through months survives page
        // rebuilds.
        if (_scheduleMonth == default)
        {
            _scheduleMonth = new DateTime(_scheduleAt.Year, _scheduleAt.Month, 1);
        }
        var holder = new StackPanel { Margin = new Thickness(0, 10, 0, 6) };
        holder.Children.Add(Ui.Text("First departure (UTC)", bold: true));
        var chosen = Ui.SubTitle("");
        chosen.Margin = new Thickness(0, 4, 0, 8);
        holder.Children.Add(chosen);
        var month = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
        holder.Children.Add(month);
        // Repaint rebuilds only the heading and the calendar, not the whole page, so picking a day
        // or changing month keeps the hour and minute boxes.
        void Repaint()
        {
            chosen.Text = _scheduleAt.ToString("dddd d MMMM yyyy \"at\" HH:mm") + " UTC";
            month.Children.Clear();
            month.Children.Add(Ui.FlightDatePicker(
                _scheduleMonth, today, last, _scheduleAt.Date,
                day =>
                {
                    // Picking a day keeps the hour and minute already chosen.
                    _scheduleAt = new DateTime(day.Year, day.Month, day.Day, _scheduleAt.Hour, _scheduleAt.Minute, 0, DateTimeKind.Utc);
                    _schedulePreview = null;
                    Repaint();
                },
                shift =>
                {
                    _scheduleMonth = _scheduleMonth.AddMonths(shift);
                    Repaint();
                }));
        }
        Repaint();
        var hours = new ComboBox { ItemsSource = Enumerable.Range(0, 24).Select(h => h.ToString("00")).ToList(), SelectedIndex = _scheduleAt.Hour, Width = 76 };
        // Minutes come in 5-minute steps. A departure at 37 minutes selects index 7, which shows
        // 35.
        var minutes = new ComboBox { ItemsSource = Enumerable.Range(0, 12).Select(m => (m * 5).ToString("00")).ToList(), SelectedIndex = _scheduleAt.Minute / 5, Width = 76 };
        AutomationProperties.SetName(hours, "Departure hour, UTC");
        AutomationProperties.SetName(minutes, "Departure minute, UTC");
        // These handlers update the departure and clear the preview, but they don't call Repaint.
        hours.SelectionChanged += (_, _) => { _scheduleAt = new DateTime(_scheduleAt.Year, _scheduleAt.Month, _scheduleAt.Day, Ui.ComboIndex(hours), _scheduleAt.Minute, 0, DateTimeKind.Utc); _schedulePreview = null; };
        minutes.SelectionChanged += (_, _) => { _scheduleAt = new DateTime(_scheduleAt.Year, _scheduleAt.Month, _scheduleAt.Day, _scheduleAt.Hour, Ui.ComboIndex(minutes) * 5, 0, DateTimeKind.Utc); _schedulePreview = null; };
        var when = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 6) };
        var colon = Ui.Text(":", bold: true);
        colon.Margin = new Thickness(8, 0, 8, 0);
        colon.VerticalAlignment = VerticalAlignment.Center;
        when.Children.Add(hours);
        when.Children.Add(colon);
        when.Children.Add(minutes);
        holder.Children.Add(when);
        holder.Children.Add(Ui.Text($"It's {DateTime.UtcNow:HH:mm} UTC now. You can start up to {leadDays} days ahead, and the aircraft is held from the moment you confirm.", muted: true));
        return holder;
    }

    // Keep the turns the crew has typed while another edit rebuilds the page, so
    // removing or adding a leg doesn't revert them.
    private void ReadTurns(Dictionary<int, TextBox> boxes)
    {
        foreach (var (draftIndex, box) in boxes)
        {
            // The bounds check skips boxes for legs that are no longer in the draft. Text that
            // doesn't parse leaves that leg's previous turn in place.
            if (draftIndex < _scheduleDraft.Count && int.TryParse(box.Text.Trim(), out var typed))
            {
                _scheduleDraft[draftIndex].Turn = typed;
            }
        }
    }

    public async Task<UIElement> FlightCompleteAsync(
        int flightId, string flight, string from, string to, string toName, FinishResult result)
    {
        // A "logged" result is a free flight. It gets its own card and makes no API calls.
        if (result.Status == "logged")
        {
            var freeCard = new StackPanel();
            freeCard.Children.Add(new TextBlock { Text = "FREE FLIGHT LOGGED, " + flight, Style = (Style)Application.Current.FindResource("Eyebrow") });
            // An empty destination name gives a general welcome.
            var freeTitle = Ui.Title(toName == "" ? "Welcome back" : "Welcome to " + toName);
            freeTitle.FontSize = 30;
            freeCard.Children.Add(freeTitle);
            freeCard.Children.Add(Ui.Spread(16, null,
                Ui.Fact("Route", from + " to " + (result.Arrived is { Length: > 0 } arrived ? arrived : to), size: 26),
                Ui.Fact("Flight time", result.Minutes is { } flown ? Ui.Time(flown) : "–", size: 26),
                Ui.Fact("Landing rate", result.LandingFpm is { } landingFpm ? $"{landingFpm}" : "–", "fpm", size: 26)));
            freeCard.Children.Add(Ui.Text("It's in your free flight logbook, apart from your airline hours.", muted: true));
            freeCard.Children.Add(Ui.Row(
                Ui.Button("Free flight", () => _host.Show("free"), "Small"),
                Ui.Button("Home", () => _host.Show("home"), "SmallGhost")));
            return freeCard;
        }

        // Both values stay null if their calls fail, and the view is still built without them.
        FlightReportInfo? report = null;
        PilotRating? rating = null;
        try
        {
            report = await _host.Api.FlightReportAsync(flightId);
            // A rating is fetched only when the signed-in user has a pilot.
            if (_host.Me?.Pilot is { } pilot)
            {
                rating = (await _host.Api.PilotAsync(pilot.Id)).Rating;
            }
        }
        catch (SignedOutException)
        {
            // After signing out, the method still returns the view, with whatever data had been
            // loaded.
            _host.SignOut();
        }
        catch (Exception error) when (error is ApiException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
        }
        // The callback lets the view open the full report for this flight, labelled with the
        // flight and route.
        return FlightCompleteView(flight, from, to, toName, result, report, rating, flightId,
            () => ShowFlightReportAsync(flightId, $"{flight}, {from} to {to}"));
    }
}
