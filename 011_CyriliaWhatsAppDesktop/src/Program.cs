/*
 * Starts the process by running Velopack's startup hooks, then completing product bootstrap and
 * loading .env configuration before the WPF application is created. A configuration failure of a
 * known kind shows an error box and exits without starting the app.
 */
using System;
using System.IO;
using System.Windows;
using Cyrilia.WhatsApp.Configuration;
using Velopack;
using Cyrilia.WhatsApp.Infrastructure.Windows;
using Cyrilia.WhatsApp.Infrastructure.Windows.Updates;

namespace Cyrilia.WhatsApp.Desktop;

internal static class Program
{
    [STAThread]
    public static void Main()
    {
        // Set only by the OnFirstRun callback while Run() executes, then read by the bootstrap
        // check.
        var firstRunAfterInstall = false;

        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .OnFirstRun(_ => firstRunAfterInstall = true)
            .OnBeforeUninstallFastCallback(_ => InstalledWorkerServiceLifecycle.RemoveBeforeUninstall())
            .Run();

        try
        {
            // A false result ends the process without creating the application.
            if (!InstalledProductBootstrap.EnsureCompleted(firstRunAfterInstall))
            {
                return;
            }

            var programPaths = CyriliaProgramPaths.Resolve();
            DotEnvBootstrap.LoadForApplication(programPaths.ConfigDirectory, programPaths.IsVelopackInstalled);
        }
        catch (Exception exception)
            when (exception is DotEnvConfigurationException
                or InvalidOperationException
                or IOException
                or UnauthorizedAccessException)
        {
            MessageBox.Show(
                exception.Message,
                "Cyrilia.WhatsApp - Configuration",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
