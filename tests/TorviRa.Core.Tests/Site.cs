using Microsoft.AspNetCore.Builder;
using TorviRa.Stubs;

namespace TorviRa.Core.Tests;

/// <summary>
/// The tracker site's stand-in (stubs/TrackerSite) started in-process on 127.0.0.1 at a free port,
/// fresh for each test, with the pilot's browser to approve a sign-in.
/// </summary>
public sealed class Site : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly HttpClient _browser = new();

    private Site(WebApplication app, Uri address)
    {
        _app = app;
        Address = address;
    }

    /// <summary>The site's address, for <c>new TrackerApi(site.Address, ...)</c>.</summary>
    public Uri Address { get; }

    /// <summary>Starts a stand-in holding one pilot (TVR001) with one booking, EGLL to EGPH.</summary>
    public static async Task<Site> StartAsync()
    {
        var app = TrackerSite.Build(0);
        await app.StartAsync();
        return new Site(app, new Uri(app.Urls.First() + "/"));
    }

    /// <summary>A client of this site, signed out.</summary>
    public TrackerApi Client() => new(Address, "1.0.0");

    /// <summary>The pilot approves or refuses the code on the page the verify link opens.</summary>
    public async Task AnswerAsync(SignInStart start, bool approve)
    {
        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["code"] = start.UserCode, ["answer"] = approve ? "approve" : "refuse",
        });
        (await _browser.PostAsync(new Uri(Address, "device"), form)).EnsureSuccessStatusCode();
    }

    /// <summary>A client signed in through the device sign-in.</summary>
    public async Task<TrackerApi> SignedInAsync()
    {
        var api = Client();
        var start = await api.StartSignInAsync("Test PC");
        await AnswerAsync(start, approve: true);
        api.Token = (await api.PollSignInAsync(start.DeviceCode))!.Token;
        return api;
    }

    public async ValueTask DisposeAsync()
    {
        _browser.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
