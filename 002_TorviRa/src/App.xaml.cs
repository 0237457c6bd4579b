using System.Windows;

namespace TorviRa;

/// <summary>
/// The WPF application: it opens the tracker's one main window and starts it up. Closing that window
/// only hides it in the tray, so the app ends when the window asks (Exit in the tray, or Windows
/// signing out).
/// </summary>
public sealed partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        // PrepareAsync reports its own failures in the window, so nothing escapes here.
        await window.PrepareAsync();
    }
}
