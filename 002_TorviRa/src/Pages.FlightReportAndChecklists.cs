/*
 * Builds the pilot-facing flight report dialog and the checklist screens, in both the main panel
 * and a small always-on-top window. ShowFlightReportAsync fetches one report and lays out its
 * optional sections in a modal dialog, skipping or explaining any part the server left null. The
 * checklist code shares state across every view: _ticked holds tick keys, _checklistAt holds the
 * open sheet index per type code, _checklistType holds the last chosen type, and _checklistWindow
 * holds the one open window. Every button, picker or tick writes that state and then calls a
 * refresh delegate, which rebuilds the pager from scratch, so no view keeps its own copy.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TorviRa.Core;

namespace TorviRa;

public sealed partial class Pages
{
    /// <summary>Flight detail: summary, landing numbers, and what happened before take-off.</summary>
    async Task ShowFlightReportAsync(int flightId, string reportTitle)
    {
        // Declared outside the try so it is definitely assigned afterwards; each catch returns
        // before the dialog is built.
        FlightReportInfo report;
        // Sign-out ends the session with no dialog, while API, network and timeout failures give a
        // notice; any other exception propagates to the caller.
        try { report = await _host.Api.FlightReportAsync(flightId); }
        catch (SignedOutException) { _host.SignOut(); return; }
        catch (Exception exception) when (exception is ApiException or HttpRequestException or TaskCanceledException)
        {
            _host.Notice("We couldn't get that report. Please try again shortly.");
            return;
        }

        var dialog = Dialog.Shell(_host.Owner, "Flight report", 520);
        // Caps the shell's height at 640 so a long report scrolls instead of growing past that.
        dialog.MaxHeight = Math.Min(dialog.MaxHeight, 640);
        var body = new StackPanel { Margin = new Thickness(24, 22, 24, 16) };
        body.Children.Add(Ui.SubTitle(reportTitle));

        var grade = report.Grade;
        if (grade != null)
        {
            // Only the scores the server sent are named, so the "equal share" sentence lists
            // exactly the aspects that made up this grade, e.g. "airmanship 80, punctuality 95"
            // when the other two are null.
            var aspects = new List<string>();
            if (grade.AirmanshipScore is { } airmanship) aspects.Add($"airmanship {airmanship}");
            if (grade.ProcedureScore is { } procedureScore) aspects.Add($"airline procedures {procedureScore}");
            if (grade.PunctualityScore is { } punctuality) aspects.Add($"punctuality {punctuality}");
            if (grade.PassengerScore is { } passengerScore) aspects.Add($"passenger satisfaction {passengerScore}");
            var gradeLine = Ui.Text($"Flight grade: {grade.Letter} ({grade.Score}%)", bold: true);
            gradeLine.FontSize = 18;
            body.Children.Add(gradeLine);
            var gradeNote = Ui.Text(
                "An equal share of " + string.Join(", ", aspects) + ". A+ is the best. This goes towards your overall rating.", muted: true
            );
            gradeNote.Margin = new Thickness(0, 0, 0, 14);
            body.Children.Add(gradeNote);
        }

        body.Children.Add(Ui.Text("Landing", bold: true));
        var landing = report.Landing;
        if (landing != null)
        {
            // An empty header pair and weights 1:2 give a label column and a wider value column;
            // each missing reading shows "Not recorded" rather than a blank.
            body.Children.Add(Ui.Table(["", ""], new List<object[]>
            {
                new object[] { "Landing rate", landing.Fpm is { } fpm ? $"{fpm} fpm" : "Not recorded" },
                new object[] { "Airspeed", landing.Ias is { } ias ? $"{ias} kt" : "Not recorded" },
                new object[] { "Ground speed", landing.Gs is { } gs ? $"{gs} kt" : "Not recorded" },
                new object[] { "Bank", landing.Bank is { } bank ? $"{bank:0.0}°" : "Not recorded" },
                new object[] { "Pitch", landing.Pitch is { } pitch
                    ? pitch >= 0 ? $"{pitch:0.0}° nose up" : $"{-pitch:0.0}° nose down" : "Not recorded" },
                new object[] { "Bounces", landing.Bounces.ToString() }
            }, [1, 2]));
            // The "last reading" note is shown only under a landing table, never with the
            // no-detail message.
            body.Children.Add(Ui.Text("Only you can see this. Speeds are from the last reading before touchdown.", muted: true));
        }
        else body.Children.Add(Ui.Text("This flight has no landing detail. It was recorded before the tracker kept it.", muted: true));

        var procedures = report.Procedures;
        // The score goes in the heading only when procedures were scored, so the plain heading
        // still introduces the not-scored message.
        var procedureHeading = Ui.Text(procedures != null ? $"Procedures: {procedures.Score}%" : "Procedures", bold: true);
        procedureHeading.Margin = new Thickness(0, 14, 0, 4);
        body.Children.Add(procedureHeading);
        if (procedures != null)
        {
            // One row per check, weighted 4:1 so the label column takes most of the width.
            body.Children.Add(Ui.Table(["Check", ""], procedures.Checks
                .Select(check => new object[] { check.Label, check.Ok ? "Kept" : "Missed" }), [4, 1]));
            body.Children.Add(Ui.Text(
                "This never stops an ordinary flight counting. On a check ride, missing more than one sends it to staff, who can fail it. Only you and airline staff can see this. Some aircraft don't report every switch to the sim, so tell staff if a check looks wrong.", muted: true
            ));
        }
        else body.Children.Add(Ui.Text(
            "Not scored on this flight. Check the add-on is up to date in Settings.", muted: true
        ));

        var passengers = report.Passengers;
        var passengerHeading = Ui.Text(passengers != null ? $"Passenger satisfaction: {passengers.Score}%" : "Passenger satisfaction",
            bold: true);
        passengerHeading.Margin = new Thickness(0, 14, 0, 4);
        body.Children.Add(passengerHeading);
        if (passengers != null)
        {
            // A negative Lost counts as points gained: Lost -3 shows "+3" and Lost 5 shows "-5".
            // An empty Detail leaves the label alone, with no trailing colon.
            if (passengers.Factors.Count > 0) body.Children.Add(Ui.Table(
                ["What they noticed", "Points"], passengers.Factors
                    .Select(factor => new object[] { factor.Detail == "" ? factor.Label : factor.Label + ": " + factor.Detail,
                        factor.Lost < 0 ? $"+{-factor.Lost}" : $"-{factor.Lost}" }), [4, 1]
            ));
            else body.Children.Add(Ui.Text("A smooth flight, with nothing for them to complain about.", muted: true));
            // Shown whenever passengers were scored, whether or not there were factors.
            body.Children.Add(Ui.Text("Turbulence itself doesn't count against you, only having the seat belt signs off in it.", muted: true));
        }
        else body.Children.Add(Ui.Text(
            "Not scored on this flight. Check rides and ferry flights have no passengers, and it needs the latest add-on, which you can update in Settings.", muted: true
        ));

        // A null Part means the cause cost nothing; any Part other than "airmanship" is worded as
        // airline procedures.
        if (report.FuelCause is { } fuel)
        {
            var fuelHeading = Ui.Text("Fuel emergency", bold: true);
            fuelHeading.Margin = new Thickness(0, 14, 0, 4);
            body.Children.Add(fuelHeading);
            body.Children.Add(Ui.Text(
                "You told dispatch: " + fuel.Label + ". " + (fuel.Part != null
                    ? $"That cost {fuel.Lost} points from {(fuel.Part == "airmanship" ? "airmanship" : "airline procedures")}."
                    : "That wasn't down to you, so it costs nothing.")
            ));
        }

        // Needs a non-null, non-empty list, so the handling verdicts below are only shown when
        // there is at least one event.
        if (report.Happenings is { Count: > 0 } eventRows)
        {
            var eventsHeading = Ui.Text("Events", bold: true);
            eventsHeading.Margin = new Thickness(0, 14, 0, 4);
            body.Children.Add(eventsHeading);
            foreach (var happening in eventRows)
            {
                // The captain's wording comes from the shared event script for this area and
                // stage, so the report matches what was said in flight.
                var line = TorviRa.Core.Events.HappeningScript.Lines(happening.Area, happening.Stage, "").Captain;
                // The timestamp is parsed in the invariant culture and taken as local time when it
                // has no zone; if parsing fails the line has no time prefix rather than throwing.
                var when = DateTime.TryParse(happening.At, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeLocal, out var at) ? $"{at:HH:mm} " : "";
                body.Children.Add(Ui.Text(when + line));
            }
            // How the app scored each event, with the words the server used for it.
            foreach (var handling in report.Handling ?? new List<EventHandling>())
            {
                // Only "good" and "poor" are judged; any other verdict, null included, falls to
                // the not-judged text. A poor verdict with nothing done starts straight at the
                // missed items.
                var verdict = handling.Verdict switch
                {
                    "good" => "Handled well: " + string.Join(". ", handling.Did) + ". No points lost, and it's noted in your logbook.",
                    "poor" => (handling.Did.Count > 0 ? string.Join(". ", handling.Did) + ". " : "") +
                        string.Join(". ", handling.Missed) + $". That cost {handling.Lost} points from airmanship.",
                    _ => "This one isn't judged yet.",
                };
                // Muted only for the exact "unjudged" verdict; other unknown verdicts use the same
                // text but stay in normal weight.
                var line = Ui.Text(verdict, muted: handling.Verdict == "unjudged");
                line.Margin = new Thickness(0, 4, 0, 0);
                body.Children.Add(line);
            }
            // The excuse note appears if any event is past the hint stage, or is on the ground or
            // at the airport at any stage; hint-stage events elsewhere alone do not trigger it.
            if (eventRows.Any(happening => happening.Stage != "hint" || happening.Area is "ground" or "airport"))
                body.Children.Add(Ui.Text("Delays from these events are excused: punctuality isn't scored on this flight.", muted: true));
        }

        var close = Ui.Button("Close", dialog.Close, "Ghost");
        // IsCancel lets Escape close the dialog too.
        close.IsCancel = true;
        close.Margin = new Thickness(0, 14, 0, 0);
        body.Children.Add(Ui.Row(close));
        Dialog.Fill(dialog, body);
        // Modal: this call returns only once the report is closed.
        dialog.ShowDialog();
    }

    /// <summary>Each aircraft type checks its own switches, so the panel has one page per type.</summary>
    public async Task<UIElement> ChecklistsAsync()
    {
        // Unlike the window, the page has no catch here, so a failed fetch propagates to whoever
        // builds the page.
        var list = await _host.Api.ChecklistsAsync();
        var types = list.Types;
        var page = new StackPanel();
        page.Children.Add(Ui.Title("Checklists"));
        // With no types there is no picker and no pager to build, so the page stops at the
        // message.
        if (types.Count == 0)
        {
            page.Children.Add(Ui.Text("Airline staff haven't added any checklists yet.", muted: true));
            return page;
        }

        // The aircraft type is chosen when the booking is made, so it's already chosen
        var current = types.FirstOrDefault(type => type.Code == _host.Me?.Booking?.Type)
            ?? types.FirstOrDefault(type => type.Code == _checklistType) ?? types[0];
        // Container that Refresh empties and refills; the picker and title above it survive each
        // rebuild. Type choice: the booked aircraft first, then the last type chosen here, then
        // the first type.
        var lists = new StackPanel();
        // "Type" alone means nothing to a screen reader, so the picker names what the choice is for
        var picker = new ComboBox { ItemsSource = types.Select(type => type.Code + ", " + type.Name).ToList(),
            SelectedIndex = types.IndexOf(current), Width = 320, Margin = new Thickness(0, 0, 12, 10) };
        AutomationProperties.SetName(picker, "Aircraft type");
        picker.SelectionChanged += (_, _) =>
        {
            // Remembering the code lets the small window, and this page when next built, reopen on
            // it when no booking matches.
            _checklistType = types[picker.SelectedIndex].Code;
            Refresh();
        };

        // Passed down as the pager's refresh, so paging, ticking and unticking rebuild only this
        // pager, using whatever the picker currently shows.
        void Refresh()
        {
            lists.Children.Clear();
            lists.Children.Add(ChecklistPager(types[picker.SelectedIndex], Refresh));
        }

        // The task is discarded so the click doesn't wait; the window method handles its own fetch
        // errors.
        page.Children.Add(Ui.Row(picker, Ui.Button("Open small window on top",
            () => _ = OpenChecklistWindowAsync(), "Pill")));
        Refresh();
        page.Children.Add(lists);
        return page;
    }

    /// <summary>
    /// The checklist in its own small window, kept above the simulator. A click on the
    /// simulator window doesn't close it, so checking boxes never has to leave the game.
    /// </summary>
    public async Task OpenChecklistWindowAsync()
    {
        // Only one window exists at a time; the field is cleared when it closes.
        if (_checklistWindow != null)
        {
            // Already open, so bring it to the front rather than stacking another over the game
            _checklistWindow.Activate();
            return;
        }

        List<ChecklistType> types;
        // Here every failure other than sign-out ends in a notice, so opening the window never
        // throws from the fetch.
        try { types = (await _host.Api.ChecklistsAsync()).Types; }
        catch (SignedOutException) { _host.SignOut(); return; }
        catch { _host.Notice("We couldn't get the checklists. Please try again shortly."); return; }
        if (types.Count == 0) { _host.Notice("Airline staff haven't added any checklists yet."); return; }

        // Opening on the aircraft you've booked, so a pilot mid-flight reaches the right sheet
        var current = types.FirstOrDefault(type => type.Code == _host.Me?.Booking?.Type)
            ?? types.FirstOrDefault(type => type.Code == _checklistType) ?? types[0];
        // Stored so the main page's picker falls back to the same type later.
        _checklistType = current.Code;
        // The window gets a delegate that builds the same pager, so ticks and the page index stay
        // in step with the main panel through the shared fields.
        _checklistWindow = new ChecklistWindow(_host.Owner, current,
            (type, refresh) => ChecklistPager(type, refresh));
        // Clearing the field on close makes the next call build a fresh window instead of
        // activating a closed one.
        _checklistWindow.Closed += (_, _) => _checklistWindow = null;
        _checklistWindow.Show();
    }

    // An item and its setting are written "item...value"; a line without one is all item.
    static (string, string) SplitItem(string line)
    {
        // Ordinal search for the first "..."; at 0 or -1 (leading dots or none), the whole line is
        // the item.
        var at = line.IndexOf("...", StringComparison.Ordinal);
        if (at <= 0) return (line, "");
        // Extra dot leaders and ellipsis characters are stripped: "Lights ....... ON" splits at
        // index 7 into ("Lights", "ON").
        return (line[..at].Trim(), line[(at + 3)..].TrimStart('.', ' ', '…').Trim());
    }

    Button UntickButton(ChecklistType type, Action refresh) => Ui.Button("Untick all", () =>
    {
        // Removes only this type's ticks, relying on every key starting with the type code and a
        // "|".
        _ticked.RemoveWhere(key => key.StartsWith(type.Code + "|", StringComparison.Ordinal));
        // Dropping the entry sends the pager back to sheet 0, since GetValueOrDefault then reads
        // 0.
        _checklistAt.Remove(type.Code);
        refresh();
    }, "SmallGhost");

    Border ChecklistCard(ChecklistType type, ChecklistSection section, double settingWidth, Action? completed = null)
    {
        // Keys are the type code, the section's title and the item's index, so each sheet keeps
        // its own ticks and Untick all still finds them by the type code.
        var keys = Enumerable.Range(0, section.Items.Count).Select(index => TickKey(type, section, index)).ToList();
        // Right-aligned "n/total ticked" counter, filled in by UpdateMeter.
        var count = Ui.Text("", muted: true);
        count.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        count.VerticalAlignment = System.Windows.VerticalAlignment.Center;

        var title = Ui.Text(section.Title, bold: true);
        title.FontSize = 16;
        title.TextWrapping = System.Windows.TextWrapping.Wrap;
        var heading = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(count, 1);
        heading.Children.Add(title);
        heading.Children.Add(count);

        // Holds the progress bar; showMeter swaps its content in and out.
        var meterSlot = new ContentControl();
        var items = new StackPanel();
        var card = Ui.Card(heading, meterSlot, items);

        // Recounts from _ticked every time rather than keeping a running tally. It is handed to
        // Tick with the keys so the counter and bar can be redrawn.
        void UpdateMeter()
        {
            var total = keys.Count;
            var ticked = keys.Count(key => _ticked.Contains(key));
            count.Text = $"{ticked}/{total} ticked";
            // Turns "Good" only when every item is ticked; an empty section reads 0/0 in muted
            // colour.
            count.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(
                ticked == total && total > 0 ? "Good" : "Muted");

            showMeter(ticked > 0 && ticked < total);
        }

        // The bar only appears while a sheet is being worked through, not on an
        // untouched one and not once it's done (the next sheet takes over then).
        void showMeter(bool show)
        {
            if (!show)
            {
                meterSlot.Content = null;
                // Zero height collapses the slot so a hidden bar leaves no gap.
                meterSlot.Height = 0;
                return;
            }
            // NaN puts the height back to automatic.
            meterSlot.Height = double.NaN;
            var total = keys.Count;
            var ticked = keys.Count(key => _ticked.Contains(key));
            var track = new Grid { Height = 8, Margin = new Thickness(0, 0, 0, 12) };
            var trackBack = new Border { Height = 8, VerticalAlignment = VerticalAlignment.Center,
                CornerRadius = new CornerRadius(4) };
            trackBack.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Field");
            track.Children.Add(trackBack);
            var fill = new Border { Height = 8, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(4) };
            fill.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Accent");
            // Width is set on SizeChanged because ActualWidth is 0 before layout; 3 of 12 ticked
            // on a 400-pixel track gives 100. total can't be 0 here, as the bar needs 0 < ticked <
            // total.
            track.SizeChanged += (_, _) => fill.Width = track.ActualWidth * ticked / total;
            track.Children.Add(fill);
            meterSlot.Content = track;
        }

        for (var index = 0; index < section.Items.Count; index++)
        {
            var key = keys[index];
            // Splits "item...value" so the value can sit in its own right-hand column.
            var (item, value) = SplitItem(section.Items[index]);
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock { Text = item, TextWrapping = System.Windows.TextWrapping.Wrap,
                VerticalAlignment = System.Windows.VerticalAlignment.Center });
            // The value column exists only when there is a value; settingWidth (150 in the grid,
            // 120 in the pager) caps it so long settings wrap.
            if (value != "")
            {
                var valueText = new TextBlock
                {
                    Text = value, TextWrapping = System.Windows.TextWrapping.Wrap, TextAlignment = System.Windows.TextAlignment.Right,
                    FontWeight = System.Windows.FontWeights.SemiBold, MaxWidth = settingWidth, Margin = new Thickness(12, 0, 0, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                valueText.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
                Grid.SetColumn(valueText, 1);
                row.Children.Add(valueText);
            }

            var box = new CheckBox { Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("CheckRow"), Content = row,
                IsChecked = _ticked.Contains(key) };
            // Screen readers hear item and setting together, since the checkbox content is a grid.
            AutomationProperties.SetName(box, value == "" ? item : item + ": " + value);
            // On a pager card, the tick that fills the sheet hands over to completed, which
            // advances the page and rebuilds. Only a tick does: a sheet drawn full stays put, so the
            // last one, or one gone back to, doesn't move on again as it is drawn.
            Tick(box, key, keys, UpdateMeter, completed);
            items.Children.Add(box);
        }

        // Draws the starting counter and bar from ticks already held.
        UpdateMeter();
        return card;
    }

    StackPanel ChecklistGrid(ChecklistType type, Action refresh)
    {
        var left = new StackPanel();
        var right = new StackPanel();
        double leftRows = 0, rightRows = 0;
        foreach (var section in type.Sections)
        {
            // No completed callback, so grid cards never move anything on when filled.
            var card = ChecklistCard(type, section, 150);

            // Each card is weighed by its item count plus 3 and goes to the lighter column, ties
            // going left: sections of 5, 2 and 4 items weigh 8, 5 and 7, landing left, right,
            // right.
            var rows = section.Items.Count + 3;
            if (leftRows <= rightRows) { left.Children.Add(card); leftRows += rows; }
            else { right.Children.Add(card); rightRows += rows; }
        }

        var footer = new StackPanel();
        var untick = UntickButton(type, refresh);
        untick.Margin = new Thickness(0, 0, 0, 10);
        footer.Children.Add(Ui.Row(untick));
        footer.Children.Add(Ui.Columns(left, right));
        return footer;
    }

    /// <summary>
    /// The grid is too wide once the checklist is in a small window, so this pages
    /// through one sheet at a time with a dropdown to jump anywhere.
    /// </summary>
    UIElement ChecklistPager(ChecklistType type, Action refresh)
    {
        var page = new StackPanel();
        // A type with no sections has nothing to page through or clamp against.
        if (type.Sections.Count == 0)
        {
            page.Children.Add(Ui.Text("No checklists for this type.", muted: true));
            return page;
        }

        // Clamping covers both unseen types (default 0) and a completed last sheet: with 4 sheets,
        // finishing the fourth stores 4, which clamps back to 3 so it stays shown full.
        var current = System.Math.Clamp(_checklistAt.GetValueOrDefault(type.Code), 0, type.Sections.Count - 1);
        // SelectedIndex is set before the handler is attached, so building the pager doesn't
        // itself trigger a refresh.
        var jump = new ComboBox { ItemsSource = type.Sections.Select((section, index) => $"{index + 1}. {section.Title}").ToList(),
            SelectedIndex = current, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        AutomationProperties.SetName(jump, "Checklist");
        jump.SelectionChanged += (_, _) =>
        {
            _checklistAt[type.Code] = jump.SelectedIndex;
            refresh();
        };

        // Completing a sheet moves on to the next; the last sheet just shows full.
        // You can go back and forth between them all either way.
        var previous = Ui.Button("‹", () => { _checklistAt[type.Code] = current - 1; refresh(); }, "SmallGhost");
        // Disabled at the ends so the arrows never store a value below 0 or past the last sheet.
        previous.IsEnabled = current > 0;
        AutomationProperties.SetName(previous, "Previous checklist");
        var next = Ui.Button("›", () => { _checklistAt[type.Code] = current + 1; refresh(); }, "SmallGhost");
        next.IsEnabled = current < type.Sections.Count - 1;
        AutomationProperties.SetName(next, "Next checklist");

        // Three columns: the arrows take their own width and the dropdown stretches between them.
        var nav = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        nav.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        nav.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        nav.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(jump, 1);
        Grid.SetColumn(next, 2);
        nav.Children.Add(previous);
        nav.Children.Add(jump);
        nav.Children.Add(next);

        page.Children.Add(nav);
        // Filling this sheet stores the next index and rebuilds; on the last sheet the clamp above
        // keeps it in place.
        page.Children.Add(ChecklistCard(type, type.Sections[current], 120, () => { _checklistAt[type.Code] = current + 1; refresh(); }));
        page.Children.Add(Ui.Row(UntickButton(type, refresh)));
        return page;
    }

    /// <summary>Closes the checklist window if it's open. Called when the pilot signs out.</summary>
    public void CloseChecklistWindow() => _checklistWindow?.Close();

    // How the flight's punctuality is shown in the history rows
    static string Punctuality(LogbookRow flight)
    {
        // Only the times that are present are listed, one per line; with neither, the result is an
        // empty string.
        var parts = new List<string>();
        if (flight.DepartureMinutes is { } departure) parts.Add("Out " + FlightTiming.Describe(departure));
        if (flight.ArrivalMinutes is { } arrival) parts.Add("In " + FlightTiming.Describe(arrival));
        return string.Join("\n", parts);
    }

    void CopyAddress(string address)
    {
        try
        {
            // The clipboard can be held by another process, which makes SetText throw
            // ExternalException; that case gets a retry notice instead of an error.
            System.Windows.Clipboard.SetText(address);
            _host.Notice("Address copied.");
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            _host.Notice("Couldn't copy it. Please try again.");
        }
    }
}
