/*
 * Shows a modal dialog where the pilot reports the date, flight time and landing airport of a
 * booking, with an optional note, and sends it to the website. On success the dialog closes, the
 * pilot's data is refreshed, the dispatch page is shown and a notice confirms the report. On
 * failure the dialog stays open with the error shown below the fields.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorviRa.Core;

namespace TorviRa;

/// <summary>"Report hours": what SimConnect can't see, the airport you landed at and how long you were
/// flying. Staff approve each one, and only then do the hours count.</summary>
public static class ReportWindow
{
    public static void Open(IAppHost host, BookingInfo booking)
    {
        var window = Dialog.Shell(host.Owner, $"Report {booking.Flight}", 480);
        // Today's UTC date in year-month-day form is the default, and the 10-character limit fits
        // it exactly.
        var (date, dateBox) = Ui.Field("Date you flew (year-month-day)", DateTime.UtcNow.ToString("yyyy-MM-dd"), max: 10);
        var (hours, hoursBox) = Ui.Field("Flight time: hours", "", max: 2);
        var (minutes, minutesBox) = Ui.Field("Flight time: minutes", "", max: 2);
        var (arrived, arrivedBox) = Ui.Field("Where you landed (airport code)", booking.To, max: 16, hint: "Change this if you diverted. You and the aircraft end up wherever you landed.");
        var (note, noteBox) = Ui.Field("Note for staff (optional)", "", max: 1000);
        noteBox.AcceptsReturn = true;
        noteBox.TextWrapping = TextWrapping.Wrap;
        noteBox.Height = 90;
        noteBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

        note.Children.Add(Ui.Text("Only staff see this. To report a safety worry, use Report a problem.", muted: true));
        note.Children.Add(Ui.Link("Report a problem", () => host.OpenSite("/report-problem")));

        var error = Ui.Text("", false);
        error.Foreground = (Brush)Application.Current.FindResource("Down");
        // Given an empty action so the real work can be attached below as an async Click handler
        // that also disables this button.
        var send = Ui.Button("Send report", () => { }, "Pill");
        send.Click += async (_, _) =>
        {
            // Disabled while the request runs so a second click can't send the report twice.
            send.IsEnabled = false;
            try
            {
                // The fields go out as typed text apart from trimming; only the note keeps its
                // surrounding spaces and line breaks.
                await host.Api.ReportAsync(booking.Id, dateBox.Text.Trim(), hoursBox.Text.Trim(),
                    minutesBox.Text.Trim(), arrivedBox.Text.Trim(), noteBox.Text);
                window.Close();
                await host.RefreshMeAsync();
                host.Show("dispatch");
                host.Notice("Report sent. Your hours count once staff approve it.");
            }
            catch (ApiException ex) { error.Text = ex.Errors.Count > 0 ? string.Join("\n", ex.Errors.Values) : ex.Message; }
            catch (SignedOutException) { window.Close(); host.SignOut(); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            { error.Text = "Couldn't reach the website. Your report hasn't been sent, so try again."; }
            send.IsEnabled = true;
        };

        // IsCancel lets Escape close the dialog too.
        var cancel = Ui.Button("Back", window.Close, "SmallGhost");
        cancel.IsCancel = true;

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(Ui.Title($"Report {booking.Flight}"));
        panel.Children.Add(Ui.Text($"{booking.From} to {booking.To} in {booking.Aircraft}. Staff check this, then your hours count.", muted: true));
        foreach (var child in new UIElement[] { date, hours, minutes, arrived, note, error, Ui.Row(send, cancel) })
            panel.Children.Add(child);
        Dialog.Fill(window, panel);
        window.ShowDialog();
    }
}
