using TorviRa.Core;

namespace TorviRa.Core.Tests;

/// <summary>The airport weather lookup (job 31), against the site's stand-in.</summary>
public sealed class WeatherTests
{
    [Fact]
    public async Task ATypedCodeIsLookedUpAndItsTimesWorded()
    {
        await using var site = await Site.StartAsync();
        var api = await site.SignedInAsync();

        // As WeatherWindow.LookUpAsync: the typed text is cleaned, asked for, and its times worded.
        var report = await api.WeatherAsync(WeatherText.CleanCode(" egll ")!);
        Assert.Equal("EGLL", report.Ident);
        var observed = report.MetarTime!.Value;
        Assert.Equal($"Observed {observed.UtcDateTime:HH:mm}Z, 25 minutes ago", WeatherText.Observed(observed, observed.AddMinutes(25)));
        Assert.Contains("valid until", WeatherText.Forecast(report.TafIssued, report.TafValidTo));

        // Text that is no code is never sent.
        Assert.Null(WeatherText.CleanCode("EG LL"));
    }
}
