using System.IO;
using System.Windows;
using System.Windows.Controls;
using TorviRa.Core;
using TorviRa.Core.Voice;
namespace TorviRa;
/// <summary>
/// Downloads a callout pack once for everyone. The download belongs to here rather than to
/// whichever window asked for it, so it keeps running and either window can watch it move.
/// </summary>
public sealed class PackInstall
{
    /// <summary>
    /// One entry per pack folder, compared without regard to case, so two requests for the same
    /// folder share a single download.
    /// </summary>
    static readonly Dictionary<string, PackInstall> Running = new(StringComparer.OrdinalIgnoreCase);
    public double Share { get; private set; }
    public string Text { get; private set; } = "Starting the download...";
    public string? Error { get; private set; }
    public event Action? Changed;
    public event Action<string?>? Done;
    public static PackInstall? For(VoicePack pack) => Running.GetValueOrDefault(pack.Folder);
    public static PackInstall Start(VoicePack pack, VoicePackList list, TrackerApi api, string what, Action<string?> finished)
    {
        var existing = For(pack);
        // A second caller gets the running install back and its finished callback is never called.
        if (existing is not null) return existing;
        var install = new PackInstall();
        Running[pack.Folder] = install;
        // At least 1 byte, so the megabyte figures stay defined when nothing is missing.
        long total = Math.Max(1, pack.Missing(list).Sum(f => f.Size));
        _ = Run();
        return install;
        async Task Run()
        {
            try
            {
                await pack.InstallAsync(list, (file, to, progress, ct) => api.DownloadVoiceFileAsync(file, to, progress, ct),
                    new Progress<double>(share =>
                    {
                        // Share is a fraction of all missing bytes; 0.25 of 80,000,000 reads "20
                        // of 80 MB (25%)".
                        install.Set($"Downloading {what}: {share * total / 1e6:0} of {total / 1e6:0} MB ({share:P0})", share);
                    }), default, new Progress<string>(_ => install.Set("Checking the " + what + " download...", install.Share)));
            }
            catch (Exception e) { install.Error = e is InvalidDataException ? e.Message : "The " + what + " couldn't be downloaded just now. Please try again."; }
            finally { Running.Remove(pack.Folder); }
            install.Changed?.Invoke();
            // Done first: a watcher redraws the page, which clears the window's notice, so the
            // notice finished gives comes after it.
            install.Done?.Invoke(install.Error);
            finished(install.Error);
        }
    }
    void Set(string text, double share)
    {
        Text = text;
        Share = Math.Clamp(share, 0, 1);
        Changed?.Invoke();
    }
    // The dialog going away only detaches it; the download carries on.
    public UIElement View()
    {
        var meter = Ui.Meter(Share);
        meter.Width = 360; meter.HorizontalAlignment = HorizontalAlignment.Left;
        meter.Margin = new Thickness(0, 8, 0, 4);
        var text = Ui.Text(Text);
        void Update()
        {
            meter.ColumnDefinitions[0].Width = new GridLength(Share, GridUnitType.Star);
            meter.ColumnDefinitions[1].Width = new GridLength(1 - Share, GridUnitType.Star);
            meter.Visibility = Error is null ? Visibility.Visible : Visibility.Collapsed;
            text.Text = Error ?? Text;
        }
        var panel = new StackPanel();
        panel.Children.Add(meter); panel.Children.Add(text);
        Changed += Update;
        panel.Unloaded += (_, _) => Changed -= Update;
        // Removing before adding keeps a reloaded panel from subscribing twice, and Update catches
        // up on changes missed while unloaded.
        panel.Loaded += (_, _) => { Changed -= Update; Changed += Update; Update(); };
        return panel;
    }
}
