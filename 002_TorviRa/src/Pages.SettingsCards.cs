/*
 * Builds the WPF cards of the settings page, plus a warning card for Home, each as a freshly made
 * element tree. Every control is set from the shared speaker settings when the card is built, and
 * its handler writes the new value straight back and calls SaveSettings, so nothing waits for a
 * page-level save. The two async cards first fetch a download list from the host's API, and treat
 * any failure as "not available now". The add-on cards compare each sim's installed add-on version
 * with SimModule.Version and keep a text file of sims the pilot declined. Add-on changes are
 * refused while a sim runs, and a successful change asks the host to show a page again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using TorviRa.Core;
using TorviRa.Core.Events;
using TorviRa.Core.Voice;
using WpfButton = System.Windows.Controls.Button;
using ListBox = System.Windows.Controls.ListBox;

namespace TorviRa;

public sealed partial class Pages
{
    // ---- Failures ---------------------------------------------------------

    /// <summary>Real failures in the sim. Off means stories only, with the aircraft working.</summary>
    private UIElement FailuresCard()
    {
        // The handler captures this local, so each click writes into the same Speaker's settings
        // that the rest of the card reads.
        Speaker speaker = _host.Speaker;
        var real = new CheckBox { Content = "Real failures in the sim for serious events", IsChecked = speaker.Settings.RealFailures, Margin = new Thickness(0, 4, 0, 2) };
        real.Click += (_, _) =>
        {
            // IsChecked is a nullable bool, and comparing it with true turns null into false.
            // Click fires only on user clicks, so building the card never saves anything.
            speaker.Settings.RealFailures = real.IsChecked == true;
            speaker.SaveSettings();
        };
        List<UIElement> card =
        [
            Ui.SubTitle("Realism events"),
            real,
            Ui.Text("On: a serious event really fails something in the aircraft, such as an engine after a bird strike. It's only ever set in the air, and it's cleared once you've landed and slowed down, or when the tracker closes. Off: the event is told as a story and the aircraft keeps working. Which events you get at all is set on the website."),
        ];

        // PMDG's own failures, with the real warnings and checklists.
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // The readout section appears only when at least one options file is found under either of
        // the two app-data roots passed in.
        var files = PmdgFmcReadout.Files(local, roaming);
        if (files.Count > 0)
        {
            card.Add(Ui.Text("PMDG 777 and 737", false, true));
            // FmcReadoutOn is checked once here and once for the button label, when the card is
            // built. The text and the label change only when the card is built again.
            card.Add(Ui.Text(FmcReadoutOn(files)
                ? "PMDG's FMC readout is on, so their own failures are used, with the real warnings and checklists. (On the 737 the first officer's FMC is used.)"
                : "To use PMDG's own failures, with the real warnings and checklists, the tracker needs PMDG's FMC readout switched on. That adds one line to each PMDG options file (a copy of each file is kept first). Without it, the sim's failures are used."));
            card.Add(Ui.Button(FmcReadoutOn(files) ? "Switch the FMC readout off" : "Switch the FMC readout on", () => ToggleFmcReadout(files), style: "SmallGhost"));
        }

        return Ui.Card(card.ToArray());
    }

    // ---- Voices -----------------------------------------------------------

    /// <summary>The cabin crew's voices: downloaded once on this PC, with the playback device.</summary>
    private async Task<UIElement> VoicesCardAsync()
    {
        Speaker speaker = _host.Speaker;
        List<UIElement> card = [Ui.SubTitle("Voices"), Ui.Text("The cabin crew and the captain's ready-made announcements speak with voices that run on this PC. Nothing you hear is made online.")];
        VoicePackList? list = null;
        // Any exception from the fetch is swallowed and leaves list null, so null below stands for
        // "couldn't get the list", whatever the cause.
        try { list = await _host.Api.VoicePackAsync(); }
        catch { }

        // Until the pack is ready, the card ends after the download offer. The device, checkboxes
        // and volumes appear only once the voices are installed.
        if (!speaker.Pack.Ready)
        {
            if (list == null)
            {
                card.Add(Ui.Text("The voices can't be downloaded just now. Please try again later."));
                return Ui.Card(card.ToArray());
            }
            // File sizes are summed in bytes, then integer-divided into decimal megabytes,
            // truncating. For example, 1,499,999 + 600,000 = 2,099,999 bytes shows as 2 MB, and a
            // total under 1,000,000 bytes shows 0.
            long megabytes = list.Files.Sum(f => f.Size) / 1_000_000;
            card.Add(Ui.Text($"Not installed. They're a one-off download of about {megabytes} MB.", false, false));
            card.Add(PackDownload(speaker.Pack, list, "Download voices", "the voices", "Voices installed."));
            return Ui.Card(card.ToArray());
        }

        // With the pack ready, an update is offered only if the list was fetched and Missing
        // reports at least one file. A failed fetch skips the offer without a message.
        if (list != null && speaker.Pack.Missing(list).Count > 0)
        {
            card.Add(Ui.Text("Newer voices are ready.", false, true));
            card.Add(PackDownload(speaker.Pack, list, "Update voices", "the voices", "Voices installed."));
        }

        // Entry 0 is a label standing for the system default, and real device names start at index
        // 1.
        List<string> devices = ["Windows' default output"];
        devices.AddRange(Speaker.Devices());
        var device = new ComboBox { ItemsSource = devices, Width = 320, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 10) };
        // IndexOf gives -1 for a saved name that isn't listed, including the empty string used for
        // the default. Math.Max turns that into 0, the default entry.
        device.SelectedIndex = Math.Max(0, devices.IndexOf(speaker.Settings.Device));
        device.SelectionChanged += (_, _) =>
        {
            // Index 0, or -1 with nothing selected, is stored as the empty string, which the line
            // above maps back to the default entry on the next build.
            speaker.Settings.Device = device.SelectedIndex <= 0 ? "" : devices[device.SelectedIndex];
            speaker.SaveSettings();
        };
        // The visible "Play voices through" text is a separate TextBlock, so the automation name
        // gives the ComboBox its own label for screen readers.
        AutomationProperties.SetName(device, "Play voices through");

        var cabinOn = new CheckBox { Content = "Hear the cabin crew on my flights", IsChecked = speaker.Settings.CabinOn, Margin = new Thickness(0, 4, 0, 10) };
        cabinOn.Click += (_, _) =>
        {
            speaker.Settings.CabinOn = cabinOn.IsChecked == true;
            speaker.SaveSettings();
        };
        card.Add(cabinOn);
        var gsx = new CheckBox { Content = "I use GSX for boarding and deboarding", IsChecked = speaker.Settings.UseGsx, Margin = new Thickness(0, 0, 0, 2) };
        gsx.Click += (_, _) =>
        {
            speaker.Settings.UseGsx = gsx.IsChecked == true;
            speaker.SaveSettings();
        };
        card.Add(gsx);
        card.Add(Ui.Text("On: starting boarding or deboarding in GSX tells the crew to begin, and they follow GSX. Off: GSX is ignored, and you start boarding and deboarding from the Cabin window."));

        card.Add(Ui.Text("Play voices through", false, true));
        card.Add(device);
        // Volume works in whole percent while the setting holds a fraction. A gain of 0.8 reads as
        // 80 through Math.Round, and a new value of 120 is stored as 1.2.
        card.Add(Volume(speaker, "Cabin crew", () => (int)Math.Round(speaker.Settings.CabinGain * 100), v =>
        {
            speaker.Settings.CabinGain = v / 100.0;
            speaker.SaveSettings();
        }));
        card.Add(Volume(speaker, "Captain", () => (int)Math.Round(speaker.Settings.PaGain * 100), v =>
        {
            speaker.Settings.PaGain = v / 100.0;
            speaker.SaveSettings();
        }));
        card.Add(Volume(speaker, "ATC", () => (int)Math.Round(speaker.Settings.AtcGain * 100), v =>
        {
            speaker.Settings.AtcGain = v / 100.0;
            speaker.SaveSettings();
        }));
        card.Add(Ui.Row(Ui.Button("Hear the crew", () => PlayCrewSample(speaker), style: "SmallGhost"), Ui.Button("Hear the captain", () => PlayCaptainSample(speaker), style: "SmallGhost"), Ui.Button("Remove voices", () => RemoveVoices(speaker), style: "SmallGhost")));
        card.Add(Ui.Text("Saved on this PC straight away."));
        return Ui.Card(card.ToArray());
    }

    /// <summary>
    /// Returns a ContentControl holding the install view rather than the view itself, so the
    /// element in the card stays the same while its Content can be replaced.
    /// </summary>
    private UIElement PackDownload(VoicePack pack, VoicePackList list, string label, string what, string installed)
    {
        var holder = new ContentControl();
        holder.Content = InstallView(pack, list, label, what, installed);
        return holder;
    }

    // ---- Captain's voice --------------------------------------------------

    /// <summary>Recognition of the captain's own announcements, plus the push-to-talk button.</summary>
    private async Task<UIElement> PaCardAsync()
    {
        CaptainPa captain = _host.Pa;
        Speaker speaker = _host.Speaker;
        List<UIElement> card =
        [
            Ui.SubTitle("Your own announcements"),
            Ui.Text("Hold your push-to-talk button to speak to the cabin in your own words. It's played through the cabin speakers on this PC, and recognised here so it counts like the ready-made ones. Your voice and words are never saved or sent anywhere."),
        ];

        // Only the recognition download depends on the pack here. Push-to-talk and the microphone
        // are added below whether or not it is installed.
        if (!captain.Pack.Ready)
        {
            VoicePackList? list = null;
            // As with the voice list, any fetch failure is swallowed and leaves list null.
            try { list = await _host.Api.SpeechPackAsync(); }
            catch { }

            if (list == null)
                card.Add(Ui.Text("Speech recognition can't be downloaded just now. Please try again later."));
            else
            {
                // Same truncating byte-to-megabyte sum as the voice download, shown beside the
                // offer.
                long megabytes = list.Files.Sum(f => f.Size) / 1_000_000;
                card.Add(Ui.Text($"Speech recognition isn't installed. It's a one-off download of about {megabytes} MB. Without it, you'll still hear yourself, but announcements in your own words won't count.", false, false));
                card.Add(PackDownload(captain.Pack, list, "Download speech recognition", "speech recognition", "Speech recognition installed."));
            }
        }

        // The push-to-talk button, captured with a joystick button or any key.
        var button = Ui.Text("Push-to-talk: " + PushToTalk.Describe(speaker.Settings.PaButton), false, true);
        button.Margin = new Thickness(0, 8, 0, 4);
        card.Add(button);

        // Declared as null first so the click lambda can refer to the button it belongs to. The
        // lambda only runs after the assignment, so set is non-null there.
        WpfButton? set = null;
        set = Ui.Button("Set button", () =>
        {
            button.Text = "Press a key or joystick button now (Esc cancels)...";
            // The button stays disabled while a key is awaited, so a second capture can't start
            // before the callback re-enables it.
            set!.IsEnabled = false;
            // The callback saves only a non-empty result. It then applies the stored setting
            // either way, so after an empty result the previous binding is assigned again.
            _host.Ptt.Learn(chosen =>
            {
                if (chosen.Length > 0)
                {
                    speaker.Settings.PaButton = chosen;
                    speaker.SaveSettings();
                }
                _host.Ptt.Binding = speaker.Settings.PaButton;
                // The label is refreshed from the saved setting rather than from chosen, so an
                // empty result shows the old button again.
                button.Text = "Push-to-talk: " + PushToTalk.Describe(speaker.Settings.PaButton);
                set.IsEnabled = true;
            });
        }, style: "SmallGhost");
        card.Add(Ui.Row(set, Ui.Button("Clear", () =>
        {
            // Clearing empties both the saved setting and the live binding together, so the two
            // never disagree. Describe("") gives the label for no button.
            speaker.Settings.PaButton = "";
            speaker.SaveSettings();
            _host.Ptt.Binding = "";
            button.Text = "Push-to-talk: " + PushToTalk.Describe("");
        }, style: "SmallGhost")));
        card.Add(Ui.Text("Choose a key you don't use in the sim, or a spare joystick button. The sim still gets the key too."));

        // The microphone, shared by the captain and the radios.
        var mics = new List<string> { "Windows' default microphone" };
        // Same layout as the output list: entry 0 is the default and is stored as the empty
        // string.
        mics.AddRange(CaptainPa.Microphones());
        var microphone = new ComboBox { ItemsSource = mics, Width = 320, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 10) };
        microphone.SelectedIndex = Math.Max(0, mics.IndexOf(speaker.Settings.Microphone));
        microphone.SelectionChanged += (_, _) =>
        {
            // The choice is stored in the speaker's settings even though the list comes from
            // CaptainPa.
            speaker.Settings.Microphone = microphone.SelectedIndex <= 0 ? "" : mics[microphone.SelectedIndex];
            speaker.SaveSettings();
        };
        AutomationProperties.SetName(microphone, "Microphone");
        var micLabel = Ui.Text("Microphone", false, true);
        micLabel.Margin = new Thickness(0, 8, 0, 0);
        card.Add(micLabel);
        card.Add(microphone);

        // The remove button exists only if the pack was ready when the card was built.
        if (captain.Pack.Ready)
            card.Add(Ui.Row(Ui.Button("Remove speech recognition", () =>
            {
                // An IOException is taken to mean the files are in use. The method shows a notice
                // and returns without re-showing the page.
                try { captain.Pack.Remove(); }
                catch (IOException) { _host.Notice("It's in use. Close and reopen the tracker, then try again."); return; }
                // Asks the host to show the settings page again once the pack is removed.
                _host.Show("settings");
            }, style: "SmallGhost")));

        return Ui.Card(card.ToArray());
    }

    // ---- ATC --------------------------------------------------------------

    /// <summary>ATC on or off, the radio button, and what the first officer does.</summary>
    private UIElement AtcCard()
    {
        Speaker speaker = _host.Speaker;
        var on = new CheckBox { Content = "Use RenmeVel ATC on my flights", IsChecked = speaker.Settings.AtcOn, Margin = new Thickness(0, 4, 0, 8) };
        on.Click += (_, _) =>
        {
            speaker.Settings.AtcOn = on.IsChecked == true;
            speaker.SaveSettings();
        };

        // A second learn-and-bind flow on _host.Radio rather than _host.Ptt. It keeps its own
        // setting, RadioButton, with the same cancel and clear rules as the PA button.
        var button = Ui.Text("Radio push-to-talk: " + PushToTalk.Describe(speaker.Settings.RadioButton), false, true);
        WpfButton? set = null;
        set = Ui.Button("Set button", () =>
        {
            button.Text = "Press a key or joystick button now (Esc cancels)...";
            set!.IsEnabled = false;
            // As with the PA button, only a non-empty result is saved, and the stored RadioButton
            // is then applied to the live binding either way.
            _host.Radio.Learn(chosen =>
            {
                if (chosen.Length > 0)
                {
                    speaker.Settings.RadioButton = chosen;
                    speaker.SaveSettings();
                }
                _host.Radio.Binding = speaker.Settings.RadioButton;
                button.Text = "Radio push-to-talk: " + PushToTalk.Describe(speaker.Settings.RadioButton);
                set.IsEnabled = true;
            });
        }, style: "SmallGhost");

        return Ui.Card(
            Ui.SubTitle("ATC"),
            Ui.Text("Controllers from clearance to take-off for now, with more to come. Talk to them with your radio button (it uses the speech recognition above), or use the buttons in the ATC window. Turn the sim's own ATC voices off so you only hear ours."),
            on,
            button,
            Ui.Row(set,
                Ui.Button("Clear", () =>
                {
                    // Clears the saved setting and the live radio binding together.
                    speaker.Settings.RadioButton = "";
                    speaker.SaveSettings();
                    _host.Radio.Binding = "";
                    button.Text = "Radio push-to-talk: " + PushToTalk.Describe("");
                }, style: "SmallGhost")),
            Ui.Text("Use a different button from your PA one."),
            FirstOfficerSettings(speaker));
    }

    /// <summary>What the first officer does.</summary>
    private static UIElement FirstOfficerSettings(Speaker speaker)
    {
        var box = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        box.Children.Add(Ui.Text("First officer", false, true));
        box.Children.Add(Ui.Text("How much your first officer helps with the radios. Never on check rides or shared cockpit flights (your co-pilot is your first officer then). In the air, the ATC window can also give them control altogether for long flights: they fly on the autopilot, talk to ATC, look after the seat belt sign and call you back before the descent."));

        (int Value, string Name, string Help)[] options =
        [
            (0, "Off", "You tune the radios and do all the talking."),
            (1, "Tunes the radios", "Once you've read back a new frequency, they tune it for you."),
            (2, "Talks to ATC", "They tune, read back and check in. You fly, and still ask for what you want (in their voice from the ATC window's buttons)."),
        ];
        // The stored setting is the int, 0 to 2. A saved value outside that range leaves no option
        // checked.
        foreach ((int value, string name, string help) in options)
        {
            // The shared GroupName makes checking one option uncheck the others. FindResource
            // throws if the "Text" resource is missing.
            var choice = new RadioButton { GroupName = "FirstOfficer", IsChecked = speaker.Settings.FirstOfficer == value, Margin = new Thickness(0, 4, 0, 0), Content = new TextBlock { Text = name + ": " + help, TextWrapping = TextWrapping.Wrap }, Foreground = (Brush)Application.Current.FindResource("Text") };
            // The handler is attached after IsChecked is set, so building the list doesn't save.
            // Checked fires only for the option that becomes checked, and each handler keeps its
            // own iteration's value.
            choice.Checked += (_, _) =>
            {
                speaker.Settings.FirstOfficer = value;
                speaker.SaveSettings();
            };
            box.Children.Add(choice);
        }

        var own = new CheckBox { Content = "My aircraft does its own step climbs (the first officer only asks ATC, and leaves the autopilot alone)", IsChecked = speaker.Settings.OwnStepClimbs, Margin = new Thickness(0, 8, 0, 0) };
        own.Click += (_, _) =>
        {
            speaker.Settings.OwnStepClimbs = own.IsChecked == true;
            speaker.SaveSettings();
        };
        box.Children.Add(own);

        return box;
    }

    // ---- Add-on -----------------------------------------------------------

    /// <summary>The per-sim add-on state and the install and update buttons.</summary>
    private UIElement AddOnCard()
    {
        List<UIElement> card = [Ui.SubTitle("Sim add-on"), Ui.Text("Tracking needs this small EE add-on in each sim you fly. It only reads flight values and passes them to this app.")];
        IReadOnlyList<SimInstall> sims = SimInstalls();
        // No sims found ends the card with a hint and no per-sim rows.
        if (sims.Count == 0)
        {
            card.Add(Ui.Text("No Microsoft Flight Simulator was found on this PC. Start your sim once, then look here again."));
            return Ui.Card(card.ToArray());
        }

        foreach (SimInstall sim in sims)
        {
            // Null means no add-on in that sim's Community folder. Any other string is the version
            // found there.
            string? installed = SimModule.InstalledVersion(sim.Community);
            // The version must match SimModule.Version exactly. Any other string, older or newer, shows "an
            // update is ready" and offers Update.
            card.Add(Ui.Text(sim.Name + ": " + (installed == null ? "not installed." : installed == SimModule.Version ? "installed." : "installed, and an update is ready."), false, true));
            List<UIElement> actions = [];
            // Install or Update is offered for any mismatch, missing or not equal to
            // SimModule.Version.
            if (installed != SimModule.Version)
                actions.Add(Ui.Button(installed == null ? "Install" : "Update", () => ChangeAddOn(() => SimModule.Install(AddOnSource, sim.Community), "Add-on installed. It starts with the sim.", "settings"), style: "Small"));
            // An installed add-on offers Remove. A missing one offers to hide or unhide the Home
            // reminder, depending on whether the sim's name is in the hidden file.
            if (installed != null)
                actions.Add(Ui.Button("Remove", () => ChangeAddOn(() => SimModule.Remove(sim.Community), "Add-on removed.", "settings"), style: "SmallGhost"));
            else if (HiddenAddOnSims().Contains(sim.Name))
                actions.Add(Ui.Button("Remind me on Home", () => HideAddOnReminder(sim.Name, false, "settings"), style: "SmallGhost"));
            else
                actions.Add(Ui.Button("I don't fly this sim", () => HideAddOnReminder(sim.Name, true, "settings"), style: "SmallGhost"));
            // Spreads the list into the array that Row takes.
            card.Add(Ui.Row([.. actions]));
        }
        return Ui.Card(card.ToArray());
    }

    /// <summary>Which sims are installed on this PC.</summary>
    private static IReadOnlyList<SimInstall> SimInstalls() =>
        SimModule.Installs(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                           Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

    /// <summary>The add-on folder that installs with the app.</summary>
    private static string AddOnSource => Path.Combine(AppContext.BaseDirectory, "AddOn", "ee-flight-tracker");

    /// <summary>The sims the pilot said they don't fly, one name a line.</summary>
    private static string HiddenAddOnFile => Path.Combine(AppData.Folder, "hidden-addon-sims.txt");

    /// <summary>The sims whose reminder on Home has been hidden.</summary>
    private static HashSet<string> HiddenAddOnSims()
    {
        // Lines are trimmed and blank ones dropped. A missing file or an IOException gives an
        // empty set. The default HashSet comparer is case-sensitive, so names must match exactly.
        try { return File.Exists(HiddenAddOnFile) ? [.. File.ReadAllLines(HiddenAddOnFile).Select(l => l.Trim()).Where(l => l != "")] : []; }
        catch (IOException) { return []; }
    }

    /// <summary>
    /// Reads the whole set, adds or removes the name, and rewrites the file. The set keeps each
    /// name once, and removing an absent name changes nothing.
    /// </summary>
    private void HideAddOnReminder(string simName, bool hide, string then)
    {
        HashSet<string> hidden = HiddenAddOnSims();
        if (hide) hidden.Add(simName); else hidden.Remove(simName);
        try
        {
            // The folder is created first, since WriteAllLines fails when its directory doesn't
            // exist.
            Directory.CreateDirectory(AppData.Folder);
            File.WriteAllLines(HiddenAddOnFile, hidden);
            // The page named by then is shown, and the notice given, only after the write
            // succeeds. An IO or access error only shows the message.
            _host.Show(then);
            _host.Notice(hide ? "Home won't ask about " + simName + " again. You can install it any time in Settings." : "Home will remind you about " + simName + " again.");
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException) { _host.Notice("Couldn't save that: " + caught.Message); }
    }

    /// <summary>Do an add-on change only while every sim is shut.</summary>
    private void ChangeAddOn(Action change, string done, string then)
    {
        // Checked before any change, so nothing is touched while a sim is running.
        if (PmdgFmcReadout.SimRunning())
        {
            _host.Notice("Close the sim first, then try again.");
            return;
        }
        try
        {
            // Show and the done notice follow only a change that didn't throw. IO and access
            // errors become a notice, while any other exception is not caught here.
            change();
            _host.Show(then);
            _host.Notice(done);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            _host.Notice("Couldn't change the add-on: " + caught.Message);
        }
    }

    /// <summary>
    /// A warning card for Home when a sim is installed on this PC with no
    /// add-on, or an old one. Without it nothing is tracked, and a dead
    /// tracker looks like the app being broken.
    /// </summary>
    private Border? AddOnAlertCard()
    {
        // The missing sims the pilot said they don't fly are left out of the
        // warning. A sim that does fly gets it every time.
        HashSet<string> hidden = HiddenAddOnSims();
        // A sim is stale when its version differs from SimModule.Version. Hiding only drops sims
        // with no add-on. For example, a hidden sim with no add-on is left out, while a hidden sim
        // with an older version is still listed.
        List<(SimInstall Sim, string? Installed)> stale = SimInstalls()
            .Select(sim => (Sim: sim, Installed: SimModule.InstalledVersion(sim.Community)))
            .Where(s => s.Installed != SimModule.Version && (s.Installed != null || !hidden.Contains(s.Sim.Name)))
            .ToList();
        // Null tells the caller there is nothing to warn about, so Home shows no card.
        if (stale.Count == 0) return null;

        // The title depends on the mix. If every sim is missing the add-on it asks for an install;
        // a mix of missing and outdated asks for attention; and if every sim is outdated it asks
        // for an update.
        var missingAll = stale.All(s => s.Installed == null);
        var card = new List<UIElement>
        {
            new TextBlock { Text = "ACTION NEEDED: SIM ADD-ON", Style = (Style)Application.Current.FindResource("Eyebrow") },
            Ui.SubTitle(missingAll ? "Install the EE add-on before you fly" : stale.Any(s => s.Installed == null) ? "Your sim add-on needs attention" : "Update your sim add-on before you fly"),
        };
        foreach ((SimInstall sim, string? installed) in stale)
        {
            var note = Ui.Text(installed == null
                ? sim.Name + ": the add-on isn't installed, so flights in it can't be tracked."
                : $"{sim.Name}: you have version {installed}, and {SimModule.Version} is ready. Older versions miss some of what's scored, such as passenger comfort.", false, false);
            note.Margin = new Thickness(0, 0, 14, 0);
            note.VerticalAlignment = VerticalAlignment.Center;
            // The install runs through ChangeAddOn, so it is refused while a sim runs, and on
            // success Home is shown again. The notice wording depends on whether the add-on was
            // missing.
            var fix = Ui.Button(installed == null ? "Install" : "Update", () => ChangeAddOn(() => SimModule.Install(AddOnSource, sim.Community), installed == null ? "Add-on installed in " + sim.Name + ". It starts with the sim." : "Add-on updated in " + sim.Name + ".", "home"), style: "Small");
            // Only rows with no add-on get the decline button, matching the filter above, where
            // hiding has no effect on outdated installs.
            if (installed == null)
            {
                // There's no hiding a missing add-on, so the way out is saying
                // you don't fly this sim.
                var decline = Ui.Button("I don't fly this sim", () => HideAddOnReminder(sim.Name, true, "home"), style: "SmallGhost");
                card.Add(Ui.Spread(0, [1, -110, -170], note, fix, decline));
            }
            else card.Add(Ui.Spread(0, [1, -110], note, fix));
        }
        card.Add(Ui.Text("Close the sim first: the add-on is only read when the sim starts."));
        Border alert = Ui.Card([.. card]);
        // The gold two-pixel border comes from the app's resources and sets this card apart from
        // the plain cards.
        alert.BorderBrush = (Brush)Application.Current.FindResource("Gold");
        alert.BorderThickness = new Thickness(2);
        return alert;
    }
}
