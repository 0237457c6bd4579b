using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using TorviRa.Core;

namespace TorviRa;

/// <summary>The Settings page, and Getting started with its card on Home.</summary>
public sealed partial class Pages
{
    /// <summary>
    /// Settings: the add-on, the account's settings on the site, the voices, announcements, ATC
    /// and failures on this PC, the desktop alerts, and the PCs signed in to the account.
    /// </summary>
    public async Task<UIElement> SettingsAsync()
    {
        var page = new StackPanel();
        page.Children.Add(Ui.Title("Settings"));
        page.Children.Add(AddOnCard());

        // The account's part comes from the site; without it the cards kept on this PC still show.
        SettingsInfo? account = null;
        try { account = await _host.Api.SettingsAsync(); }
        catch (SignedOutException) { _host.SignOut(); }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException)
        {
            page.Children.Add(Ui.Card(Ui.SubTitle("Your account"),
                Ui.Text("Your account settings can't be fetched just now. Check your connection, then open Settings again.")));
        }
        // The account card is left out both when signed out and when the fetch failed.
        if (account != null) page.Children.Add(AccountCard(account));

        // Awaited one at a time so the cards keep their order on the page.
        page.Children.Add(await VoicesCardAsync());
        page.Children.Add(await PaCardAsync());
        page.Children.Add(AtcCard());
        page.Children.Add(FailuresCard());

        var alerts = new CheckBox { Content = "Tell me on the desktop about new alerts and legs due off soon", IsChecked = _host.Alerts.Enabled, Margin = new Thickness(0, 4, 0, 8) };
        // Takes effect at once on this PC, with no Save.
        alerts.Click += (_, _) => _host.Alerts.Enabled = alerts.IsChecked == true;
        page.Children.Add(Ui.Card(Ui.SubTitle("Desktop alerts"), alerts,
            Ui.Text("They show while the tracker is in the tray or behind other windows.", muted: true)));

        var pcs = new List<UIElement> { Ui.SubTitle("Signed-in PCs") };
        // With no account, no devices are listed and only the button for this PC remains.
        foreach (var device in account?.Devices ?? [])
        {
            // Invariant culture keeps month names in English whatever the PC's language.
            var name = Ui.Text($"{device.Name}, since {device.CreatedAt.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture)}");
            name.VerticalAlignment = VerticalAlignment.Center;
            // Each button signs out its own device, because foreach gives each lambda a fresh
            // variable.
            pcs.Add(Ui.Spread(0, [1, -110], name, Ui.Button("Sign out", () => SignOut(device), "SmallGhost")));
        }
        pcs.Add(Ui.Row(Ui.Button("Sign out of this PC", _host.SignOut, "Ghost")));
        page.Children.Add(Ui.Card([.. pcs]));
        return page;
    }

    /// <summary>
    /// What the site keeps for the account: the name shown, the home hub, who sees the pilot's
    /// flights, rating and co-pilot details, and the realism events. Saved together.
    /// </summary>
    private Border AccountCard(SettingsInfo s)
    {
        // The chips change only these locals, and nothing is sent until Save. Save sends s with
        // these fields replaced, so anything the card doesn't show goes back as it was fetched.
        string name = s.NameShown, rating = s.RatingShown, realism = s.RealismEvents;
        int hub = s.HubId;
        // Null counts as nothing shown, and the set drops duplicate keys.
        var shows = new HashSet<string>(s.CopilotShows ?? []);
        var card = new List<UIElement> { Ui.SubTitle("Your account") };

        card.Add(Ui.Text("Your name on the airline pages", false, true));
        // When locked there are no name chips, so the name saved is the one fetched.
        if (s.NameLocked)
            card.Add(Ui.Text("Only your callsign shows. That's how it works for members under 18 and accounts with no date of birth.", muted: true));
        else
            card.Add(Ui.Row([.. s.Choices.Select(c => Ui.Chip(c.Label, "settingsname", c.Key == name, () => name = c.Key))]));

        card.Add(Ui.Text("Home hub", false, true));
        card.Add(Ui.Row([.. s.Hubs.Select(h => Ui.Chip(h.Ident + " " + h.Name, "settingshub", h.Id == hub, () => hub = h.Id))]));

        var hidden = new CheckBox { Content = "Hide my flights from other people", IsChecked = s.FlightsHidden, Margin = new Thickness(0, 4, 0, 8) };
        card.Add(hidden);

        // Without choices the section is hidden and the rating is saved unchanged.
        if (s.RatingChoices is { Count: > 0 } ratingChoices)
        {
            card.Add(Ui.Text("Who sees your rating", false, true));
            card.Add(Ui.Row([.. ratingChoices.Select(c => Ui.Chip(c.Label, "settingsrating", c.Key == rating, () => rating = c.Key))]));
        }

        var requests = new CheckBox { Content = "Other pilots can ask me to fly with them", IsChecked = s.CopilotRequests, Margin = new Thickness(0, 4, 0, 8) };
        card.Add(requests);
        if (s.CopilotShowChoices is { Count: > 0 } showChoices)
        {
            card.Add(Ui.Text("What your co-pilots can see", false, true));
            var boxes = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            foreach (var choice in showChoices)
            {
                var box = new CheckBox { Content = choice.Label, IsChecked = shows.Contains(choice.Key), Margin = new Thickness(0, 0, 14, 4) };
                // Keeps the set in step with the box, so Save sends only the ticked keys.
                box.Click += (_, _) => { if (box.IsChecked == true) shows.Add(choice.Key); else shows.Remove(choice.Key); };
                boxes.Children.Add(box);
            }
            card.Add(boxes);
        }

        if (s.RealismChoices is { Count: > 0 } realismChoices)
        {
            card.Add(Ui.Text("Realism events on your flights", false, true));
            card.Add(Ui.Row([.. realismChoices.Select(c => Ui.Chip(c.Label, "settingsrealism", c.Key == realism, () => realism = c.Key))]));
        }

        // Read when pressed, so every choice made on the card goes in the one save.
        card.Add(Ui.Row(Ui.Button("Save", () => Act(() => _host.Api.SaveSettingsAsync(s with
        {
            NameShown = name,
            HubId = hub,
            FlightsHidden = hidden.IsChecked == true,
            RatingShown = rating,
            CopilotRequests = requests.IsChecked == true,
            CopilotShows = [.. shows],
            RealismEvents = realism,
        }), "Settings saved.", "settings"), "Small")));
        return Ui.Card([.. card]);
    }

    /// <summary>Getting started: how a flight goes with the tracker, a card a step.</summary>
    public UIElement Guide()
    {
        var page = new StackPanel();
        page.Children.Add(Ui.Title("Getting started"));
        page.Children.Add(Ui.Text("How a flight goes with the tracker, from the first install to your hours counting.", muted: true));
        page.Children.Add(GuideCard("Install the sim add-on",
            "Tracking needs the small EE add-on in each sim you fly. Install it in Settings while the sim is closed; it starts with the sim.",
            Ui.Button("Settings", () => _host.Show("settings"), "SmallGhost")));
        page.Children.Add(GuideCard("Book a flight",
            "Pick an aircraft in Dispatch and book a leg from where you are. Every aircraft needs a type rating, so your first flight on a type is a check ride.",
            Ui.Button("Dispatch", () => _host.Show("dispatch"), "SmallGhost"),
            Ui.Button("Ratings", () => _host.Show("ratings"), "SmallGhost")));
        page.Children.Add(GuideCard("Plan it in SimBrief",
            "A plan's optional: you can track the flight without one. Plan in SimBrief from your booking, and the plan comes back here by itself.",
            Ui.Button("Your booking", () => _host.Show("dispatch"), "SmallGhost")));
        page.Children.Add(GuideCard("Fly and track it",
            "Load into your flight at the departure airport, then start tracking on the ground on the Flight screen. It finishes by itself once you've parked with the brake on.",
            Ui.Button("Flight", () => _host.Show("flight"), "SmallGhost")));
        page.Children.Add(GuideCard("After the flight",
            "Staff check the flight, and your hours count once it's accepted. You'll get an alert, and a note on the desktop while the tracker is in the tray.",
            Ui.Button("Alerts", () => _host.Show("alerts"), "SmallGhost")));
        page.Children.Add(GuideCard("Closing the tracker",
            "Closing the window keeps the tracker running in the notification area, so a flight goes on being tracked. Right-click its icon there to exit."));
        return page;
    }

    /// <summary>One step of Getting started.</summary>
    private static Border GuideCard(string heading, string text, params UIElement[] actions) =>
        Ui.Card(Ui.SubTitle(heading), Ui.Text(text), Ui.Row(actions));

    /// <summary>
    /// Home's pointer to Getting started, for a pilot with no type rating yet (the one flying a
    /// first check ride); null for everyone else.
    /// </summary>
    private Border? GuideOffer() => _host.Me?.Pilot?.Ratings == 0
        ? Ui.Card(Ui.SubTitle("New to the tracker?"),
            Ui.Text("Getting started walks through a flight, from installing the add-on to your hours counting.", muted: true),
            Ui.Row(Ui.Button("Getting started", () => _host.Show("guide"), "SmallGhost")))
        : null;
}
