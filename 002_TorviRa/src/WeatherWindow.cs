/*
 * Runs one reusable window that looks up an airport's weather through the site's API and shows the
 * METAR and TAF with their times. LookUpAsync brings the window up, cleans the typed code, shows a
 * waiting message, then swaps the body for the report or an error text. Each lookup takes a number
 * from _latest, and only the newest one still current may draw its answer; closing the window also
 * moves the counter, so a late reply is dropped. A signed-out answer closes the window and hands
 * control back through the sign-out callback.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using TorviRa.Core;

namespace TorviRa;

/// <summary>
/// A window of its own for looking up an airport's weather: the raw METAR and TAF,
/// and the times they are for. The reports come from the site's API.
/// </summary>
public sealed class WeatherWindow
{
    private readonly Window _owner;
    private readonly TrackerApi _api;
    private readonly Action _signedOut;
    private Window _window;
    private StackPanel _body;
    /// <summary>
    /// Number of the newest lookup; an answer is drawn only while its own number still matches
    /// this.
    /// </summary>
    private int _latest;

    public WeatherWindow(Window owner, TrackerApi api, Action signedOut)
    {
        _owner = owner;
        _api = api;
        _signedOut = signedOut;
    }

    public void Close()
    {
        _window?.Close();
    }

    public async Task LookUpAsync(string typed)
    {
        // The number is taken before any await. If lookups 1 and 2 are both pending and 1 returns
        // after 2 started, _latest is 2, so 1 is skipped.
        int ask = ++_latest;
        Show();

        string code = WeatherText.CleanCode(typed);
        // A null code means nothing usable was typed, so a hint is shown and no request is sent.
        if (code == null)
        {
            Fill("Airport weather", Ui.Text("Type an airport's code, such as EGLL or LHR, and press Enter.", false));
            return;
        }
        Fill(code, Ui.Text("Looking up the weather…", true));
        try
        {
            WeatherReport report = await _api.WeatherAsync(code);
            if (ask == _latest)
            {
                Fill(report);
            }
        }
        catch (SignedOutException)
        {
            // This path doesn't check the lookup number: any request that finds the session ended
            // closes the window and signs out.
            Close();
            _signedOut();
        }
        catch (ApiException e)
        {
            if (ask == _latest)
            {
                Fill(code, Ui.Text(e.Message, false));
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Network failures and timeouts get a fixed message; any other exception passes up to
            // the caller.
            if (ask == _latest)
            {
                Fill(code, Ui.Text("We couldn't reach the website. Please try again shortly.", false));
            }
        }
    }

    private void Show()
    {
        if (_window == null)
        {
            _body = new StackPanel { Margin = new Thickness(24, 22, 24, 16) };
            // Built only on the first lookup; later lookups reuse it, refill the body and bring it
            // to the front.
            _window = Dialog.Shell(_owner, "Airport weather", 620);
            Dialog.Fill(_window, _body, false);
            _window.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    _window.Close();
                }
            };
            _window.Closed += (_, _) =>
            {
                // Clearing the field makes the next lookup build a fresh window, and raising the
                // counter discards any answer still on its way.
                _window = null;
                _latest++;
            };
            _window.Show();
        }
        _window.Activate();
    }

    // A message while waiting on the answer, or an error
    private void Fill(string title, params UIElement[] content)
    {
        if (_body == null)
        {
            return;
        }
        _body.Children.Clear();
        _body.Children.Add(Ui.SubTitle(title));
        foreach (UIElement e in content)
        {
            _body.Children.Add(e);
        }
        _body.Children.Add(Ui.Row(Ui.Button("Close", Close, "Ghost")));
    }

    private void Fill(WeatherReport report)
    {
        if (_body == null)
        {
            return;
        }
        _body.Children.Clear();
        _body.Children.Add(Ui.SubTitle(report.Ident + ", " + report.Name));
        if (report.Stale)
        {
            _body.Children.Add(Ui.Text("We couldn't get a newer report just now, so this may be out of date.", false));
        }

        // Each report is shown in a read-only box in a fixed-width font
        Section("METAR", report.Metar, "No recent METAR for this airport.", WeatherText.Observed(report.MetarTime, DateTimeOffset.UtcNow));
        Section("TAF", report.Taf, "No current TAF for this airport.", WeatherText.Forecast(report.TafIssued, report.TafValidTo));

        TextBlock source = Ui.Text("Source: US National Weather Service, Aviation Weather Center. For simulator use only, not for real-world flying.", true);
        source.Margin = new Thickness(0, 4, 0, 14);
        _body.Children.Add(source);
        _body.Children.Add(Ui.Row(
            Ui.Button("Refresh", () => LookUpAsync(report.Ident), "Pill"),
            Ui.Button("Close", Close, "Ghost")));
    }

    private void Section(string heading, string report, string none, string when)
    {
        _body.Children.Add(Ui.Text(heading, false, bold: true));
        // A missing report shows the given fallback line instead of the text box and its time.
        if (report == null)
        {
            TextBlock missing = Ui.Text(none, true);
            missing.Margin = new Thickness(0, 0, 0, 14);
            _body.Children.Add(missing);
            return;
        }
        _body.Children.Add(new TextBox
        {
            Text = report,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            Margin = new Thickness(0, 0, 0, 4)
        });
        TextBlock time = Ui.Text(when, true);
        time.Margin = new Thickness(0, 0, 0, 14);
        _body.Children.Add(time);
    }
}
