namespace TorviRa.Core;

/// <summary>
/// Where the SimBrief planner window may go. It keeps to the tracker's own site and the planner's
/// (SimBrief, with Navigraph for signing in); anything else goes to the real browser.
/// </summary>
public static class PlannerNavigation
{
    /// <summary>The planner's own sites; their subdomains count too.</summary>
    static readonly string[] PlannerSites = ["simbrief.com", "navigraph.com"];

    /// <summary>
    /// The tracker site's page that SimBrief sends the window back to once the plan is saved on
    /// the booking.
    /// </summary>
    const string SavedPath = "/planner/saved";

    /// <summary>
    /// True for the tracker's own site (<paramref name="siteHost"/>, over http or https, since a
    /// local site has no certificate) and for the planner's sites over https.
    /// </summary>
    public static bool IsAllowed(string address, string siteHost)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return false;
        if (string.Equals(uri.Host, siteHost, StringComparison.OrdinalIgnoreCase)) return true;
        return uri.Scheme == Uri.UriSchemeHttps && PlannerSites.Any(site =>
            uri.Host.Equals(site, StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith("." + site, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Only web addresses are handed to the browser; a file or a program link is not.</summary>
    public static bool CanOpenInBrowser(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    /// <summary>True on the page the planner lands on once the plan is saved.</summary>
    public static bool IsPlanSaved(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri)
        && uri.AbsolutePath.TrimEnd('/').EndsWith(SavedPath, StringComparison.OrdinalIgnoreCase);
}
