using System.Windows;
using TorviRa.Core;

namespace TorviRa;

/// <summary>
/// A window opened from the home screen, such as a flight planner or a tool, calls
/// back through this. The home window provides it.
/// </summary>
public interface IAppHost
{
    /// <summary>
    /// Members here are read by windows opened from home, so the home window must supply all of
    /// them before opening one.
    /// </summary>
    TrackerApi Api { get; }
    OverlayService Overlay { get; }
    DesktopAlerts Alerts { get; }
    Speaker Speaker { get; }
    CaptainPa Pa { get; }
    PushToTalk Ptt { get; }
    /// <summary>
    /// Ptt and Radio share one type but are two separate push-to-talk keys.
    /// </summary>
    PushToTalk Radio { get; }
    Window Owner { get; }
    MeInfo Me { get; }

    /// <summary>Open one of the site's own pages by name, such as "roster".</summary>
    void Show(string page);

    /// <summary>
    /// Open a page straight onto one of its expandable cards, such as the Help
    /// page's "notifications".
    /// </summary>
    void ShowAt(string page, string card);

    /// <summary>Open this account's own pilot profile.</summary>
    void ShowPilot(int pilotId);

    /// <summary>Open one of the pilot's co-pilots' profiles.</summary>
    void ShowCoPilot(int pilotId);

    /// <summary>Open a path on the tracker's own site in the browser.</summary>
    void OpenSite(string path);

    /// <summary>Open an outside address in the browser (OpenSite resolves a path against the site).</summary>
    void OpenUrl(string url);

    /// <summary>Open a booking in the plan editor.</summary>
    void OpenPlanner(BookingInfo booking);

    /// <summary>Open a free flight in the plan editor.</summary>
    void OpenFreePlanner(int freeId, string fallbackUrl);

    /// <summary>The flown-path panel, handed to a window for its map.</summary>
    UIElement FlownMapSlot();

    /// <summary>The current step of the flow.</summary>
    HomeStep Step { get; }

    /// <summary>Say something in the window's own status line.</summary>
    void Notice(string message);

    /// <summary>Refresh the account behind every window, after something it owns changed.</summary>
    Task RefreshMeAsync();

    /// <summary>
    /// Closes every other window and sends the shell back to the sign-in view, for when
    /// the site ends a session.
    /// </summary>
    void SignOut();
}
