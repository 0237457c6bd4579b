/*
 * Connects the controls on the tracker's pages to what they do: a month calendar for booking a
 * slot, checklist picking, ticking and stepping between sections, overlay switches, the PMDG FMC
 * readout setting, voice settings, sample playback and downloads, and the free flight form. Most
 * actions change shared page state such as _scheduleAt, _checklistAt, _ticked or the _free fields,
 * then call _host.Show with a page name so that page is rebuilt from that state. Notices are
 * raised after the Show call. Local functions capture the controls passed in and rebuild their own
 * panels in place, so the page does not have to be redrawn on every click.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorviRa.Core;
using TorviRa.Core.Atc;
using TorviRa.Core.Events;
using TorviRa.Core.Voice;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TorviRa;

public sealed partial class Pages
{
    /// <summary>Signs one of the pilot's PCs out of the account.</summary>
    private void SignOut(DeviceRow device)
        => Act(() => _host.Api.RemoveDeviceAsync(device.Id), "That PC is signed out.", "settings");

    /// <summary>
    /// The month calendar and time pickers for a booked slot: a day or time
    /// that has passed sends the pilot back to the schedule page, and a
    /// change with flights already drafted returns there too.
    /// </summary>
    private void ScheduleCalendar(TextBlock chosen, StackPanel month, DateTime today, DateTime last, ComboBox hours, ComboBox minutes)
    {
        // Goes back to the schedule page only while the draft holds at least one flight; with an
        // empty draft the pilot stays on the calendar.
        void BackIfDrafted()
        {
            if (_scheduleDraft.Count > 0)
            {
                _host.Show("schedule");
            }
        }

        // Rebuilds the whole month panel from _scheduleMonth and _scheduleAt on every call, so the
        // arrows, a picked day and a time change all share one way to redraw.
        void Draw()
        {
            // The label is built with the invariant culture and the UTC suffix because Pick
            // compares the same value with DateTime.UtcNow.
            chosen.Text = _scheduleAt.ToString("dddd d MMMM yyyy, HH:mm", CultureInfo.InvariantCulture) + " UTC";
            month.Children.Clear();

            Button previous = Ui.Button("‹", () =>
            {
                _scheduleMonth = _scheduleMonth.AddMonths(-1);
                Draw();
            }, "SmallGhost");
            previous.Margin = new Thickness(0);
            // Compared against the first day of today's month, so the back arrow goes dark once
            // the month holding today is shown and earlier months can't be reached.
            previous.IsEnabled = _scheduleMonth > new DateTime(today.Year, today.Month, 1);
            AutomationProperties.SetName(previous, "Previous month");

            Button next = Ui.Button("›", () =>
            {
                _scheduleMonth = _scheduleMonth.AddMonths(1);
                Draw();
            }, "SmallGhost");
            next.Margin = new Thickness(0);
            // The same rule at the other end: the forward arrow stops at the month that holds
            // last.
            next.IsEnabled = _scheduleMonth < new DateTime(last.Year, last.Month, 1);
            AutomationProperties.SetName(next, "Next month");

            TextBlock title = Ui.Text(_scheduleMonth.ToString("MMMM yyyy", CultureInfo.InvariantCulture), false, true);
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.VerticalAlignment = VerticalAlignment.Center;
            month.Children.Add(Ui.Spread(0, [-44, 1, -44], [previous, title, next]));

            // Seven columns, one per weekday heading, so the grid wraps each run of seven cells
            // into a week.
            var days = new UniformGrid
            {
                Columns = 7,
                Width = 322,
                Margin = new Thickness(0, 8, 0, 0),
            };

            foreach (string name in new[] { "Mo", "Tu", "We", "Th", "Fr", "Sa", "Su" })
            {
                TextBlock heading = Ui.Text(name, true, false);
                heading.HorizontalAlignment = HorizontalAlignment.Center;
                heading.FontSize = 12;
                days.Children.Add(heading);
            }

            // Monday-first weeks, so the first day lands under its own heading.
            for (int blank = ((int)_scheduleMonth.DayOfWeek + 6) % 7; blank > 0; blank--)
            {
                // Each empty Border fills one cell. A month that starts on a Sunday (DayOfWeek 0)
                // gets (0 + 6) % 7 = 6 blanks, and one that starts on a Monday gets none.
                days.Children.Add(new Border());
            }

            // Walks every day of the month and stops once AddDays has rolled into the next month.
            for (DateTime day = _scheduleMonth; day.Month == _scheduleMonth.Month; day = day.AddDays(1))
            {
                // The loop variable is shared by all iterations of a for loop, so each button's
                // lambda needs this copy; without it, every button would pick the day after the
                // month ends.
                DateTime pick = day;
                // The day that matches the current selection gets the filled "Small" style, so the
                // picked day stands out from the others.
                Button button = Ui.Button(
                    day.Day.ToString(CultureInfo.InvariantCulture),
                    () => Pick(pick),
                    day == _scheduleAt.Date ? "Small" : "SmallGhost");
                button.Margin = new Thickness(2);
                button.Padding = new Thickness(0);
                button.Height = 34;
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                // Days outside the range from today to last are still drawn, so the weeks keep
                // their shape, but they can't be clicked.
                button.IsEnabled = day >= today && day <= last;
                // The button only shows the day number, so the full date is given to screen
                // readers here.
                AutomationProperties.SetName(button, day.ToString("d MMMM yyyy", CultureInfo.InvariantCulture));
                days.Children.Add(button);
            }

            month.Children.Add(days);
        }

        // Moves the chosen time of day onto the picked day, so changing the day never resets the
        // hours and minutes.
        void Pick(DateTime day)
        {
            _scheduleAt = day.Add(_scheduleAt.TimeOfDay);
            // A result already in the past, such as today at an hour that has gone, clears the
            // selection to default and sends the pilot back to the schedule page instead of
            // redrawing.
            if (_scheduleAt < DateTime.UtcNow)
            {
                _scheduleAt = default;
                _host.Show("schedule");
                return;
            }

            // The calendar is redrawn before any return to the schedule page.
            Draw();
            BackIfDrafted();
        }

        void TimeChanged()
        {
            // The combo indexes are read as values: the hour index is the hour and each minute
            // step is five minutes. For example, indexes 14 and 6 give 14:30, so both lists must
            // start at zero.
            _scheduleAt = _scheduleAt.Date
                .AddHours(hours.SelectedIndex)
                .AddMinutes(minutes.SelectedIndex * 5);
            // Pick keeps this time on its day, and refuses it when it has passed, as it does a day.
            Pick(_scheduleAt.Date);
        }

        // These handlers are added each time this method runs, which is once for each set of
        // controls passed in.
        hours.SelectionChanged += (_, _) => TimeChanged();
        minutes.SelectionChanged += (_, _) => TimeChanged();
        Draw();
    }

    private void BackToDispatch() => _host.Show("dispatch");

    /// <summary>Opens one of the airline's flights on the website.</summary>
    private void OpenAirlineFlight(int flightId) => _host.OpenSite("/airline/flights/" + flightId.ToString());

    /// <summary>
    /// Fills the checklist area with the type picked, starting from the last
    /// one looked at or the booked aircraft, and gives back what opens the
    /// same checklist in a window of its own.
    /// </summary>
    private Action ChecklistPicker(List<ChecklistType> types, ComboBox picker, StackPanel lists)
    {
        // Starts from the checklist type looked at last. If that is not in the list, it falls back
        // to the booked aircraft's type, and if neither matches, FindIndex gives -1.
        int start = types.FindIndex(t => t.Code == _checklistType);
        if (start < 0)
        {
            start = types.FindIndex(t => t.Code == _host.Me?.Booking?.Type);
        }

        // Math.Max turns a -1 into the first type, so some checklist is always shown; the list
        // must not be empty.
        picker.SelectedIndex = Math.Max(0, start);

        void Draw()
        {
            // The guard covers SelectedIndex being -1 while the combo has no selection.
            ChecklistType type = types[Math.Max(0, picker.SelectedIndex)];
            // Remembered so the next time the page is built it opens on this type.
            _checklistType = type.Code;
            lists.Children.Clear();
            // ChecklistGrid is given Draw so it can ask for this area to be rebuilt.
            lists.Children.Add(ChecklistGrid(type, Draw));
        }

        picker.SelectionChanged += (_, _) => Draw();
        Draw();

        return () =>
        {
            // Closes any window that is already open, so at most one checklist window exists at a
            // time.
            _checklistWindow?.Close();
            _checklistWindow = new ChecklistWindow(_host.Owner, types[Math.Max(0, picker.SelectedIndex)], ChecklistPager);
            // On close the field is cleared and the inline checklist is rebuilt, so the page picks
            // up changes made while the window was open.
            _checklistWindow.Closed += (_, _) =>
            {
                _checklistWindow = null;
                Draw();
            };
            // Show rather than ShowDialog, so the window stays open beside the app.
            _checklistWindow.Show();
        };
    }

    /// <summary>The key a tick is remembered by.</summary>
    private static string TickKey(ChecklistType type, ChecklistSection section, int item)
        => $"{type.Code}|{section.Title}|{item}";

    /// <summary>Shows how many of a section's items are ticked, and marks the
    /// card once they all are.</summary>
    private Action SectionProgress(List<string> keys, TextBlock count, ContentControl meterSlot, Border card)
    {
        return () =>
        {
            // Counted again from _ticked on every call, so the figure can't drift from the stored
            // ticks.
            int ticked = keys.Count(_ticked.Contains);
            // A section with no keys counts as done straight away, and the meter guard below
            // avoids dividing by zero. Three of five ticked shows "3 of 5" and a meter at 0.6.
            bool done = ticked == keys.Count;
            count.Text = done ? "Done" : $"{ticked} of {keys.Count}";
            meterSlot.Content = Ui.Meter(keys.Count == 0 ? 0 : (double)ticked / keys.Count);
            if (done)
            {
                // A resource reference makes the border follow the "Up" brush. Clearing the value
                // hands the border back to its style when an item is unticked.
                card.SetResourceReference(Border.BorderBrushProperty, "Up");
                return;
            }

            card.ClearValue(Border.BorderBrushProperty);
        };
    }

    /// <summary>Remembers one item's tick and runs <paramref name="completed"/>
    /// when the last of the section is ticked.</summary>
    private void Tick(ToggleButton box, string key, List<string> keys, Action update, Action? completed)
    {
        // Completion is checked after each tick, so completed runs every time the section becomes
        // full, including when an item is unticked and then ticked again.
        box.Checked += (_, _) =>
        {
            _ticked.Add(key);
            update();
            if (keys.All(_ticked.Contains))
            {
                completed?.Invoke();
            }
        };
        // Unticking updates the count only; nothing runs when a full section stops being full.
        box.Unchecked += (_, _) =>
        {
            _ticked.Remove(key);
            update();
        };
    }

    /// <summary>
    /// Moving between a checklist's sections: back, forward, the jump list,
    /// and a step on to the next section shortly after one is finished unless
    /// the pilot has already moved.
    /// </summary>
    private (Action Previous, Action Next, Action Advance) SectionSteps(ChecklistType type, int at, ComboBox jump, Action refresh)
    {
        void Go(int to)
        {
            // The position is kept per checklist type and clamped, so Go(-1) lands on 0 and a step
            // past the end stays on the last section.
            _checklistAt[type.Code] = Math.Clamp(to, 0, type.Sections.Count - 1);
            refresh();
        }

        // Async void, so it runs without being awaited. Nothing happens on the last section.
        async void Advance()
        {
            if (at < type.Sections.Count - 1)
            {
                await Task.Delay(700);
                // After the 700 ms pause it steps on only if the stored position has not changed.
                // If the pilot moved in the meantime, the step is dropped.
                if (_checklistAt.GetValueOrDefault(type.Code) == at || !_checklistAt.ContainsKey(type.Code))
                {
                    Go(at + 1);
                }
            }
        }

        // Picking the section already shown does nothing, so no extra refresh runs.
        jump.SelectionChanged += (_, _) =>
        {
            if (jump.SelectedIndex != at)
            {
                Go(jump.SelectedIndex);
            }
        };

        // Previous and Next go one either side of the section the controls were built for and rely
        // on Go's clamp at the ends.
        return (() => Go(at - 1), () => Go(at + 1), Advance);
    }

    private void TurnOnOverlay(OverlayService overlay)
    {
        // The overlay is only turned on after the pilot confirms; "Not now" leaves it off and the
        // page unchanged.
        if (Dialog.Confirm(
                _host.Owner,
                "Turn on the overlay?",
                "Viewers may be able to match this flight to the public map and your pilot record.\n\nTo keep your flights off the map and your pilot record, choose \"Hide my flights from other people\" in Settings.",
                "Turn on",
                "Not now",
                false))
        {
            overlay.TurnOn();
            _host.Show("overlay");
        }
    }

    private void CopyOverlayAddress(OverlayService overlay) => CopyAddress(overlay.LocalAddress);

    private void NewOverlayAddress(OverlayService overlay)
    {
        // The page is redrawn so the new address shows, and then the notice tells the pilot it
        // changed.
        overlay.NewKey();
        _host.Show("overlay");
        _host.Notice("New address made. Update it in OBS.");
    }

    /// <summary>Lets other PCs on the home network read the overlay, after
    /// asking; turning it back off needs no question.</summary>
    private void ToggleOtherPcs(OverlayService overlay)
    {
        // Thanks to the short circuit, no question is asked when the setting is already on: it is
        // simply switched off. Switching it on needs the pilot's consent.
        if (overlay.Settings.OtherPcs
            || Dialog.Confirm(
                _host.Owner,
                "Allow another PC?",
                "Anything on your home network that has the address will be able to read the overlay's flight details. Windows may ask you to allow this app through its firewall.",
                "Allow",
                "Not now",
                false))
        {
            overlay.SetOtherPcs(!overlay.Settings.OtherPcs);
            _host.Show("overlay");
        }
    }

    private void TurnOffOverlay(OverlayService overlay)
    {
        overlay.TurnOff();
        _host.Show("overlay");
    }

    /// <summary>
    /// Gives OverlayCheckbox a callback that shows or hides one overlay item by its key.
    /// </summary>
    private static Action<bool> ShowOnOverlay(OverlayService overlay, string key)
        => on => overlay.SetShown(key, on);

    /// <summary>An overlay switch that takes effect when clicked: the card has no Save button.</summary>
    private static CheckBox OverlayCheckbox(string label, bool isChecked, Action<bool> changed)
    {
        var box = new CheckBox { Content = label, IsChecked = isChecked, Margin = new Thickness(0, 0, 14, 4) };
        // Click fires only on user input, not when IsChecked is set in code. Comparing with true
        // treats an indeterminate null as off.
        box.Click += (_, _) => changed(box.IsChecked == true);
        return box;
    }

    private static void WireRealFailures(Speaker speaker, CheckBox real)
    {
        real.Click += (_, _) =>
        {
            // Saved straight away, as these switches have no Save button either.
            speaker.Settings.RealFailures = real.IsChecked.GetValueOrDefault();
            speaker.SaveSettings();
        };
    }

    /// <summary>Whether every PMDG options file has the FMC readout on.</summary>
    private static bool FmcReadoutOn(IReadOnlyList<string> files)
        => files.All(f => PmdgFmcReadout.IsOn(File.ReadAllText(f), PmdgFmcReadout.KeyFor(f)));

    /// <summary>Switches the FMC readout in every PMDG options file, which
    /// can only be done while the sim is closed.</summary>
    private void ToggleFmcReadout(IReadOnlyList<string> files)
    {
        // The new state is the opposite of "all on". If even one file is off, every file is
        // switched on; for example, with one file on and one off the result is on. Only when all
        // of them are on are they all switched off.
        bool on = !FmcReadoutOn(files);
        // Checked before any file is written, so nothing changes while the sim is running.
        if (PmdgFmcReadout.SimRunning())
        {
            _host.Notice("Please close the sim first: PMDG reads that file when it loads.");
            return;
        }

        string said;
        try
        {
            // Files are changed in turn, so a failure part-way leaves the earlier files already
            // changed.
            foreach (string file in files)
            {
                PmdgFmcReadout.Change(file, on, null);
            }

            said = on
                ? "FMC readout switched on. It takes effect the next time you load the aircraft."
                : "FMC readout switched off.";
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
        {
            said = "Couldn't change a PMDG options file: " + error.Message;
        }

        // Redrawn even after a failure so the settings page shows the state the files are now in.
        // The notice comes after, as the redraw clears it.
        _host.Show("settings");
        _host.Notice(said);
    }

    private UIElement VoiceDownload(Speaker speaker, VoicePackList list, string label)
        => PackDownload(speaker.Pack, list, label, "voices", "Voices installed.");

    private static void WireVoiceSettings(Speaker speaker, ComboBox device, List<string> devices, CheckBox cabinOn, CheckBox gsx)
    {
        device.SelectionChanged += (_, _) =>
        {
            // Index 0, or -1 with nothing selected, is stored as an empty string. Any other index
            // reads the name at the same position in devices, so that list must line up with the
            // combo's items.
            speaker.Settings.Device = device.SelectedIndex <= 0 ? "" : devices[device.SelectedIndex];
            speaker.SaveSettings();
        };
        cabinOn.Click += (_, _) =>
        {
            speaker.Settings.CabinOn = cabinOn.IsChecked.GetValueOrDefault();
            speaker.SaveSettings();
        };
        gsx.Click += (_, _) =>
        {
            speaker.Settings.UseGsx = gsx.IsChecked.GetValueOrDefault();
            speaker.SaveSettings();
        };
    }

    /// <summary>A volume slider in steps of five, saved when the pilot lets
    /// go of it rather than on every step.</summary>
    private static UIElement Volume(Speaker speaker, string label, Func<int> get, Action<int> set)
    {
        // The range 0 to 100 with snapping every 5 keeps values on whole steps of five.
        var slider = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            Value = get(),
            Width = 220,
            IsSnapToTickEnabled = true,
            TickFrequency = 5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        TextBlock value = Ui.Text($"{get()}%", true, false);
        // Each step updates the setting in memory and the label; writing to disk waits for the
        // events below.
        slider.ValueChanged += (_, e) =>
        {
            set((int)e.NewValue);
            value.Text = $"{(int)e.NewValue}%";
        };
        // Letting go of the mouse or moving focus away saves, so dragging or pressing arrow keys
        // doesn't save on every step.
        slider.LostMouseCapture += (_, _) => speaker.SaveSettings();
        slider.LostKeyboardFocus += (_, _) => speaker.SaveSettings();
        AutomationProperties.SetName(slider, label + " volume");

        TextBlock name = Ui.Text(label, false, false);
        name.Width = 120;
        name.VerticalAlignment = VerticalAlignment.Center;
        return Ui.Row(name, slider, value);
    }

    private static UIElement CrewVolume(Speaker speaker, string label)
        => Volume(speaker, label, () => (int)Math.Round(speaker.Settings.CabinGain * 100), v => speaker.Settings.CabinGain = v / 100.0);

    private static UIElement CaptainVolume(Speaker speaker, string label)
        => Volume(speaker, label, () => (int)Math.Round(speaker.Settings.PaGain * 100), v => speaker.Settings.PaGain = v / 100.0);

    private static UIElement AtcVolume(Speaker speaker, string label)
        => Volume(speaker, label, () => (int)Math.Round(speaker.Settings.AtcGain * 100), v => speaker.Settings.AtcGain = v / 100.0);

    private async Task PlaySample(Speaker speaker, string text, string voice, VoiceRole role)
    {
        try
        {
            // The chime plays fully before the sample is spoken.
            await speaker.ChimeAsync(false, role);
            await speaker.SayAsync(text, voice, VoiceEffect.Cabin, role);
        }
        catch (Exception error)
        {
            // An InvalidOperationException's own message is shown to the pilot; any other failure
            // gets the general text.
            _host.Notice(error is InvalidOperationException
                ? error.Message
                : "The voices couldn't play. Check the output above.");
        }
    }

    private void PlayCrewSample(Speaker speaker)
        => _ = PlaySample(
            speaker,
            "Ladies and gentlemen, welcome aboard. Please make sure your seat belt is fastened and your table is stowed.",
            "bf_emma",
            VoiceRole.Crew);

    private void PlayCaptainSample(Speaker speaker)
        => _ = PlaySample(
            speaker,
            "Good afternoon everyone, this is your captain speaking. We'll be on our way shortly.",
            "bm_george",
            VoiceRole.Captain);

    private void RemoveVoices(Speaker speaker)
    {
        if (!Dialog.Confirm(
                _host.Owner,
                "Remove voices",
                "Remove the voices from this PC? You can download them again any time.",
                "Remove",
                "Keep",
                false))
        {
            return;
        }

        // Playback is skipped before the files are removed.
        speaker.Skip();
        try
        {
            speaker.Pack.Remove();
        }
        catch (IOException)
        {
            _host.Notice("The voices are in use. Close and reopen the tracker, then try again.");
            return;
        }

        _host.Show("settings");
    }

    /// <summary>
    /// The download button for a pack, or the progress of a download already
    /// running; a failure shows under the button so the pilot can try again.
    /// </summary>
    private UIElement InstallView(VoicePack pack, VoicePackList list, string label, string what, string installed)
    {
        // The holder's content is swapped between the download button and a running download's
        // view, without rebuilding the page.
        var holder = new ContentControl();

        void Finished(string? error)
        {
            // A download can finish after the pilot has left the page; nothing is drawn onto a
            // holder that is no longer loaded.
            if (!holder.IsLoaded)
            {
                return;
            }

            if (error == null)
            {
                // On success the settings page is rebuilt so it shows the pack as installed. On
                // failure the button comes back with the error under it.
                _host.Show("settings");
                return;
            }

            holder.Content = View(error);
        }

        UIElement Watch(PackInstall install)
        {
            // Each view of a running download subscribes to Done, so a page built later still
            // hears when it finishes.
            install.Done += Finished;
            return install.View();
        }

        void Start()
        {
            // The callback passed to Start shows the installed notice without the IsLoaded check
            // that Finished makes.
            holder.Content = Watch(PackInstall.Start(pack, list, _host.Api, what, error =>
            {
                if (error == null)
                {
                    _host.Notice(installed);
                }
            }));
        }

        UIElement View(string? error = null)
        {
            // A download already running for this pack is shown instead of the button, so a second
            // one isn't offered.
            PackInstall? running = PackInstall.For(pack);
            if (running != null)
            {
                return Watch(running);
            }

            var rows = new StackPanel();
            rows.Children.Add(Ui.Row(Ui.Button(label, Start, "Small")));
            if (error != null)
            {
                rows.Children.Add(Ui.Text(error, true, false));
            }

            return rows;
        }

        holder.Content = View();
        return holder;
    }

    /// <summary>A box's whole number, such as "35,000"; null when it holds none.</summary>
    private static int? ParseNumber(TextBox box) => Ui.Number(box.Text);

    /// <summary>
    /// The free flight form: the aircraft, airline and callsign, the network,
    /// and the optional details, saved on its own or saved and opened in
    /// SimBrief.
    /// </summary>
    private sealed class FreeFlightForm(Pages pages, FreeForm draft, bool editing)
    {
        /// <summary>
        /// The form's state lives in these public fields; the page that builds the form assigns the
        /// boxes, which must be set before any method below runs.
        /// </summary>
        public int AircraftId;
        public FreeAircraft? Chosen;
        /// <summary>
        /// Stays empty until Kilograms or Pounds is clicked. Form only sends it along with a fuel
        /// figure.
        /// </summary>
        public string Units = "";
        public string Network = "";

        public TextBox Airline;
        public TextBox AirlineName;
        public TextBox Radio;
        public TextBox Number;
        public TextBox From;
        public TextBox To;
        public TextBox Alternate;
        public TextBox Route;
        public TextBox Cruise;
        public TextBox Pax;
        public TextBox Cargo;
        public TextBox Fuel;
        public TextBox Departs;
        public TextBox Notes;
        public TextBlock Said;
        public StackPanel More;
        public Button Toggle;

        public bool IsDraftAircraft(FreeAircraft aircraft) => aircraft.Id == draft.AircraftId;

        public bool HasDraftRegistration(FreeAircraft aircraft) => aircraft.Registration == draft.Registration;

        public bool IsChosen(FreeAircraft aircraft) => aircraft.Id == AircraftId;

        /// <summary>Picking an aircraft fills in its airline, unless an
        /// existing flight is being edited.</summary>
        public UIElement AircraftChip(FreeAircraft aircraft)
            => Ui.Chip(aircraft.Registration + " " + aircraft.TypeCode, "freeaircraft", aircraft.Id == AircraftId, () =>
            {
                // Chosen is kept as well as the id, because SaveAndPlan builds the SimBrief
                // address from it.
                AircraftId = aircraft.Id;
                Chosen = aircraft;
                // When editing an existing flight, the airline fields the pilot has already typed
                // are kept.
                if (!editing)
                {
                    Airline.Text = aircraft.AirlineIcao;
                    AirlineName.Text = aircraft.AirlineName;
                    Radio.Text = aircraft.RadioName;
                }
            });

        public void Kilograms() => Units = "kgs";

        public void Pounds() => Units = "lbs";

        public void ToggleDetails()
        {
            // The new state comes from the panel's current visibility and is kept in the page, so
            // a rebuilt form opens the same way until Clear resets it.
            pages._freeMore = More.Visibility != Visibility.Visible;
            More.Visibility = pages._freeMore ? Visibility.Visible : Visibility.Collapsed;
            Toggle.Content = pages._freeMore ? "Hide details" : "Show details: route, load, fuel, times, airline name";
        }

        public UIElement NetworkChip(NameChoice choice)
            => Ui.Chip(choice.Label, "freenetwork", choice.Key == Network, () => Network = choice.Key);

        /// <summary>How ATC and the crew will say the callsign typed so far.</summary>
        public void ShowCallsign()
        {
            // For example, "baw" and "123" make BAW123. With a radio name such as Speedbird, ATC
            // says that name followed by AtcWords.Digits("123"); without one, AtcWords.Callsign
            // reads the whole callsign.
            string code = Airline.Text.Trim().ToUpperInvariant();
            string digits = Number.Text.Trim();
            string callsign = code + digits;
            // With no flight number there is no callsign yet, so a hint is shown instead.
            if (digits.Length != 0)
            {
                string atc = Radio.Text.Trim().Length > 0
                    ? Radio.Text.Trim() + " " + AtcWords.Digits(digits)
                    : AtcWords.Callsign(callsign);
                string crew = AirlineName.Text.Trim().Length > 0
                    ? $", and the crew \"{AirlineName.Text.Trim()} flight {AtcWords.Digits(digits)}\""
                    : "";
                Said.Text = $"Callsign {callsign}. ATC will say \"{atc}\"{crew}.";
            }
            else
            {
                Said.Text = "Your callsign is the airline code and the flight number, such as BAW123.";
            }
        }

        /// <summary>
        /// One handler shared by every box that feeds the callsign line.
        /// </summary>
        public void OnTextChanged(object sender, TextChangedEventArgs e) => ShowCallsign();

        /// <summary>
        /// Airport codes are upper-cased. A missing cruise level becomes 0, while missing
        /// passengers, cargo or fuel stay null. The draft's Steps are carried over unchanged.
        /// </summary>
        public FreeForm Form()
            => new FreeForm(
                0,
                "",
                AircraftId,
                Airline.Text.Trim(),
                AirlineName.Text.Trim(),
                Radio.Text.Trim(),
                Number.Text.Trim(),
                From.Text.Trim().ToUpperInvariant(),
                To.Text.Trim().ToUpperInvariant(),
                Alternate.Text.Trim().ToUpperInvariant(),
                Route.Text.Trim(),
                Pages.ParseNumber(Cruise).GetValueOrDefault(),
                Pages.ParseNumber(Pax),
                Pages.ParseNumber(Cargo),
                Pages.ParseNumber(Fuel),
                !Pages.ParseNumber(Fuel).HasValue ? "" : Units,
                Departs.Text.Trim(),
                Network,
                Notes.Text.Trim(),
                draft.Steps,
                "",
                "");

        public void SaveAndPlan()
            => pages.Act(async () =>
            {
                // The form is built once and used both for saving and for the SimBrief address, so
                // both see the same values.
                FreeForm form = Form();
                SavedId saved = await pages._host.Api.PlanFreeAsync(form);
                // The draft is only cleared after the save succeeds; if PlanFreeAsync throws, the
                // lines after it don't run and the draft stays.
                Clear();
                pages._host.OpenFreePlanner(saved.Id, Pages.FreeSimbriefUrl(form, Chosen));
            }, "Saved. SimBrief opens with your flight filled in; the plan comes back here by itself.", "free");

        public void Save()
            => pages.Act(async () =>
            {
                await pages._host.Api.PlanFreeAsync(Form());
                Clear();
            }, "Free flight saved.", "free");

        public void Cancel()
        {
            // Clearing comes before the redraw, so the free page opens empty and with details
            // hidden.
            Clear();
            pages._host.Show("free");
        }

        private void Clear()
        {
            // Resets the three page fields the free page is built from, so the next visit starts a
            // new flight.
            pages._freeDraft = null;
            pages._freeEditing = false;
            pages._freeMore = false;
        }
    }
}
