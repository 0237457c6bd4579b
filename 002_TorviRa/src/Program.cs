/*
 * Starts the app after letting Velopack handle its install and uninstall hooks. On uninstall it
 * removes the simulator modules and the app's data folder, ignoring file errors.
 */
using TorviRa.Core;
using TorviRa.Core.Events;

namespace TorviRa;

public static class Program
{
    /// <summary>
    /// WPF needs a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        Velopack.VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => CleanUp())
            .Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    /// <summary>
    /// Uninstall removes the app files but not offsets written into the simulator's own folders or
    /// the logs under AppData.
    /// </summary>
    private static void CleanUp()
    {
        try
        {
            // Simulator modules are left in place while the simulator runs, but the AppData folder
            // is still deleted.
            if (!PmdgFmcReadout.SimRunning())
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                foreach (var install in SimModule.Installs(localAppData, roaming))
                {
                    // A failure on one install skips only that install.
                    try { SimModule.Remove(install.Community); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }

            if (Directory.Exists(AppData.Folder))
                Directory.Delete(AppData.Folder, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
