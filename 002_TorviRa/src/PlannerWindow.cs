using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TorviRa.Core;

namespace TorviRa;

/// <summary>
/// Runs SimBrief's planner. The user signs in on SimBrief's own pages with Navigraph: this app
/// never sees a password, only what comes back when the plan is saved. The window keeps to
/// one site and opens anything else in the real browser.
/// </summary>
public sealed class PlannerWindow : Window
{
    private readonly string _start;
    private readonly string _siteHost;
    private readonly Action<string> _openInBrowser;
    private readonly Action _failed;

    /// <summary>
    /// Kept after start-up so popups share its profile and sign-in with the main page; null until
    /// StartAsync succeeds.
    /// </summary>
    private CoreWebView2Environment _environment;
    /// <summary>
    /// Only one popup at a time; further ones are sent to the real browser.
    /// </summary>
    private WebView2 _worker;

    /// <summary>True when the plan was saved, not when someone shuts the window.</summary>
    public bool PlanSaved { get; private set; }

    private readonly Grid _views = new Grid();
    private readonly WebView2 _page = new WebView2();

    public PlannerWindow(Window owner, string start, string siteHost, Action<string> openInBrowser, Action failed)
    {
        _start = start;
        _siteHost = siteHost;
        _openInBrowser = openInBrowser;
        _failed = failed;

        Owner = owner;
        Title = "Plan in SimBrief";
        Width = 900;
        Height = 700;
        MinWidth = 560;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Style = (Style)Application.Current.FindResource("AppWindow");

        var host = new DockPanel();
        var notice = Ui.Text("You sign in on SimBrief and Navigraph's own pages. Skyline Virtual never sees your password.", muted: true);
        notice.Margin = new Thickness(14, 8, 14, 8);
        DockPanel.SetDock(notice, Dock.Top);
        host.Children.Add(notice);

        // The worker window is stacked on top of this one rather than replacing it, so going back
        // to the planner is a visibility change and not another trip around the login page.
        _views.Children.Add(_page);
        host.Children.Add(_views);
        Content = host;

        Loaded += async (_, _) => await StartAsync();
    }

    public static bool RuntimeAvailable()
    {
        try
        {
            // A null or empty version string means no usable runtime, as do the exceptions below.
            return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString(null, null));
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or DllNotFoundException or BadImageFormatException)
        {
            return false;
        }
    }

    private async Task StartAsync()
    {
        try
        {
            _environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: Path.Combine(AppData.Folder, "SimBrief window"));
            await _page.EnsureCoreWebView2Async(_environment);
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or InvalidOperationException
                                      or System.Runtime.InteropServices.COMException
                                      or ArgumentException or UnauthorizedAccessException)
        {
            // Any start-up failure is reported to the caller, and the window closes rather than
            // showing a blank page.
            _failed();
            Close();
            return;
        }

        var core = _page.CoreWebView2;
        // Restrictions are applied before the first navigation, so even the start page is checked
        // against the allowed site.
        Restrict(core);
        core.NewWindowRequested += OnNewWindow;
        core.NavigationCompleted += (_, e) =>
        {
            // Only a successful navigation to the saved-plan page sets PlanSaved; closing the
            // window any other way leaves it false.
            if (e.IsSuccess && PlannerNavigation.IsPlanSaved(core.Source))
            {
                PlanSaved = true;
                Close();
            }
        };
        core.Navigate(_start);
    }

    /// <summary>
    /// Restricts one place: the site the user chose. Anything else is the real browser's business,
    /// and downloads are off because there is nothing here to put a file.
    /// </summary>
    private void Restrict(CoreWebView2 core)
    {
        var settings = core.Settings;
        settings.IsReputationCheckingRequired = false;
        settings.AreDevToolsEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsWebMessageEnabled = false;

        core.NavigationStarting += (_, e) =>
        {
            if (!PlannerNavigation.IsAllowed(e.Uri, _siteHost))
            {
                e.Cancel = true;
                OpenOutside(e.Uri);
            }
        };
        core.DownloadStarting += (_, e) => e.Cancel = true;
    }

    private void OpenOutside(string address)
    {
        // Addresses that fail this check are dropped silently rather than opened.
        if (PlannerNavigation.CanOpenInBrowser(address)) _openInBrowser(address);
    }

    /// <summary>
    /// Hands the popup a window of its own, stacked over this one, so the Navigraph login works.
    /// The new window shares the profile, so the session the user signs in there is the one the
    /// plan page uses.
    /// </summary>
    private async void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // A second popup, a foreign site, or a missing environment all go to the outside browser
        // instead of opening here.
        if (_worker != null || !PlannerNavigation.IsAllowed(e.Uri, _siteHost) || _environment == null)
        {
            e.Handled = true;
            OpenOutside(e.Uri);
            return;
        }

        // The deferral keeps the request open across the await, so NewWindow can still be set
        // after the control is created.
        var deferral = e.GetDeferral();
        try
        {
            var worker = new WebView2();
            _worker = worker;
            _views.Children.Add(worker);
            // The worker sits on top in the same Grid; hiding the page keeps its state for when
            // the worker closes.
            _page.Visibility = Visibility.Hidden;
            await worker.EnsureCoreWebView2Async(_environment);

            var workerCore = worker.CoreWebView2;
            Restrict(workerCore);
            // Popups from the popup are never hosted, which keeps the nesting to one level.
            workerCore.NewWindowRequested += (_, inner) =>
            {
                inner.Handled = true;
                OpenOutside(inner.Uri);
            };
            workerCore.WindowCloseRequested += (_, _) => CloseWorker();

            e.NewWindow = workerCore;
            e.Handled = true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // On failure, the half-built worker is removed and the page shown again; Handled stops
            // WebView2 from opening its own window.
            CloseWorker();
            e.Handled = true;
        }
        finally { deferral.Complete(); }
    }

    private void CloseWorker()
    {
        if (_worker is { } worker)
        {
            // Cleared before disposal so CloseSoonAsync and OnNewWindow both see that no worker is
            // open.
            _worker = null;
            _views.Children.Remove(worker);
            worker.Dispose();
        }
        _page.Visibility = Visibility.Visible;
        // On its own, since finishing the plan page involves two sites and neither notices the other.
        CloseSoonAsync();
    }

    private async Task CloseSoonAsync()
    {
        // After 8 seconds the window closes only once the plan was saved, and not if a new popup
        // has opened or the window is already gone; an unsaved planning session is kept open.
        await Task.Delay(TimeSpan.FromSeconds(8));
        if (IsLoaded && _worker == null && PlanSaved) Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Disposed after base.OnClosed, so a worker still open at close time is released too.
        _worker?.Dispose();
        _page.Dispose();
    }
}
