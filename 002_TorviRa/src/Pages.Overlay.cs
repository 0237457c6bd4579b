/*
 * Builds the stream overlay card for the settings page, or returns null so no card appears. The
 * website is asked first whether the overlay is allowed. The rest follows the host's overlay state
 * at the moment of building: while it is off, the card holds only the explanation, any reported
 * problem and a turn-on button. While it runs, it shows the local address with copy and renew
 * buttons, the checkboxes for what the bar shows, the other-PC section and a turn-off button.
 */
using System.Windows;
using System.Windows.Controls;
using TorviRa.Core;

namespace TorviRa;

/// <summary>Settings: the stream overlay.</summary>
public sealed partial class Pages
{
    async Task<UIElement> OverlayCardAsync()
    {
        // A refusal, or any of these sign-in or network failures, hides the card rather than
        // breaking the page; other exceptions still propagate.
        try { if (!(await _host.Api.OverlayAsync()).Allowed) return null; }
        catch (Exception ex) when (ex is ApiException or SignedOutException or System.Net.Http.HttpRequestException or TaskCanceledException) { return null; }

        var overlay = _host.Overlay;
        var content = new List<UIElement>
        {
            Ui.Text("A bar across the top of your stream showing your flight while you're tracking it. You choose what's on it. It never shows your name or callsign.", muted: true),
        };
        if (!overlay.Running)
        {
            // A null Problem adds no line.
            if (overlay.Problem is string problem) content.Add(Ui.Text(problem));
            content.Add(Ui.Row(Ui.Button("Turn on the overlay", () => TurnOnOverlay(overlay), "Small")));
            return Ui.Card([.. content]);
        }

        content.Add(Ui.Text("Viewers may be able to match this flight to the public map and your pilot record. You can hide your flights in Settings."));
        content.Add(Ui.Text("In OBS, add a Browser source with this address, as wide as your canvas and 80 high, at the top of the screen:", false, true));
        content.Add(Ui.Text(overlay.LocalAddress));
        content.Add(Ui.Text("Don't show this address on stream: it contains a secret key. If it gets out, make a new one below.", muted: true));
        content.Add(Ui.Row(
            Ui.Button("Copy address", () => CopyOverlayAddress(overlay), "Small"),
            Ui.Button("Make a new address", () => NewOverlayAddress(overlay), "SmallGhost")));

        content.Add(Ui.Text("What the bar shows", false, true));
        var checkboxes = new WrapPanel { Margin = new Thickness(0, 2, 0, 6) };
        checkboxes.Children.Add(Pages.OverlayCheckbox("Flight number", overlay.Settings.ShowFlightNumber, overlay.SetShowFlightNumber));
        // The flight number has its own setting and setter; every other item gets one checkbox per
        // key and label in OverlayItems.All, ticked from Shows(key).
        foreach (var (key, label) in OverlayItems.All)
            checkboxes.Children.Add(Pages.OverlayCheckbox(label, overlay.Settings.Shows(key), ShowOnOverlay(overlay, key)));
        content.Add(checkboxes);
        content.Add(Ui.Text("The flight number makes it easier for viewers to find your flight on the airline's pages. The landing rate appears once you've landed. Changes show on the bar within a second.", muted: true));

        content.Add(Ui.Text($"Streaming from another PC: {(overlay.Settings.OtherPcs ? "allowed." : "not allowed.")}", false, true));
        if (overlay.Settings.OtherPcs)
        {
            content.Add(Ui.Text("Use one of these addresses on the other PC. They only work on your home network:"));
            foreach (var address in overlay.OtherPcAddresses())
                content.Add(Ui.Row(
                    Ui.Button("Copy", () => CopyAddress(address), "SmallGhost"),
                    Ui.Text(address)));
        }
        // The label names the opposite of the current setting, which is what a click does.
        content.Add(Ui.Row(Ui.Button(overlay.Settings.OtherPcs ? "Stop allowing other PCs" : "Allow another PC", () => ToggleOtherPcs(overlay), "SmallGhost")));
        content.Add(Ui.Row(Ui.Button("Turn off the overlay", () => TurnOffOverlay(overlay), "SmallGhost")));
        return Ui.Card([.. content]);
    }
}
