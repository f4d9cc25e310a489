/*
 * Entry point that hands startup to Velopack first, then makes sure the installed setup is
 * complete and loads configuration, and only after that starts the WPF App. Bootstrap and
 * configuration errors of the filtered exception types are shown in a message box and stop
 * startup.
 */
using System.Windows;
using Cyrilia.WhatsApp.Configuration;
using Cyrilia.WhatsApp.Infrastructure.Windows.Updates;
using Velopack;

namespace Cyrilia.WhatsApp.Desktop;

internal static class Program
{
    [STAThread]
    public static void Main()
    {
        var firstRunAfterInstall = false;

        // Velopack must run first so that its hooks can act. Automatic apply on startup is off, a
        // first run sets firstRunAfterInstall, and uninstall triggers removal of the Worker
        // service.
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .OnFirstRun(_ => firstRunAfterInstall = true)
            .OnBeforeUninstallFastCallback(_ => InstalledWorkerServiceLifecycle.RemoveBeforeUninstall())
            .Run();

        try
        {
            // A false result means setup did not complete, so the App is never created.
            if (!InstalledProductBootstrap.EnsureCompleted(firstRunAfterInstall))
                return;

            var paths = CyriliaProgramPaths.Resolve();
            DotEnvBootstrap.LoadForApplication(
                paths.ConfigDirectory,
                paths.IsVelopackInstalled);
        }
        catch (Exception exception) when (
            exception is DotEnvConfigurationException or
            InvalidOperationException or IOException or
            UnauthorizedAccessException)
        {
            MessageBox.Show(
                exception.Message,
                "Cyrilia.WhatsApp - Configuration",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        var application = new App();
        application.InitializeComponent();
        application.Run();
    }
}
