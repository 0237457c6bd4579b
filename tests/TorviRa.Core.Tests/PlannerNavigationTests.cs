using TorviRa.Core;

namespace TorviRa.Core.Tests;

public sealed class PlannerNavigationTests
{
    /// <summary>
    /// Simbrief counts only over https on its exact host, so plain http, a look-alike host and a
    /// script address are all refused.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:5080/bookings/4/planner", true)]
    [InlineData("https://www.simbrief.com/system/dispatch.php", true)]
    [InlineData("http://www.simbrief.com/", false)]
    [InlineData("https://evilsimbrief.com/", false)]
    [InlineData("javascript:alert(1)", false)]
    public void ThePlannerKeepsToTheSiteAndThePlannersOwnPages(string address, bool allowed) =>
        Assert.Equal(allowed, PlannerNavigation.IsAllowed(address, "127.0.0.1"));

    [Theory]
    [InlineData("https://example.com/help", true)]
    [InlineData("file:///C:/Windows/notepad.exe", false)]
    public void OnlyWebAddressesGoToTheBrowser(string address, bool opens) =>
        Assert.Equal(opens, PlannerNavigation.CanOpenInBrowser(address));

    [Fact]
    public void ThePlanIsSavedOnlyOnTheSitesSavedPage()
    {
        Assert.True(PlannerNavigation.IsPlanSaved("http://127.0.0.1:5080/bookings/4/planner/saved?ofp=1"));
        Assert.False(PlannerNavigation.IsPlanSaved("https://www.simbrief.com/system/dispatch.php"));
    }
}
