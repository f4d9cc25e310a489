/*
 * Runs uninstall_worker_service.ps1 in Windows PowerShell, passing the service name and a
 * per-service timeout, and waits up to 25 seconds for it to exit. A missing script throws before
 * anything is logged. A start failure, timeout or nonzero exit is written to product-uninstall.log
 * and then rethrown, and success is logged as well. Elevation is requested through the shell only
 * when the current process is not already an administrator.
 */
using System.Security.Principal;
using System.Diagnostics;
using System.IO;

namespace Cyrilia.WhatsApp.Desktop;

/// <summary>
/// Removes the installed Worker service before Velopack deletes the product files.
/// </summary>
internal static class InstalledWorkerServiceLifecycle
{
    private const string WorkerServiceName = "Cyrilia.WhatsApp.Worker";
    /// <summary>
    /// Passed to the script as -TimeoutSeconds; this is separate from the 25-second limit on the
    /// whole PowerShell process.
    /// </summary>
    private const int ServiceTimeoutSeconds = 12;
    private const int HookProcessTimeoutMilliseconds = 25_000;

    public static void RemoveBeforeUninstall()
    {
        var script = Path.Combine(AppContext.BaseDirectory, "Operations", "uninstall_worker_service.ps1");
        if (!File.Exists(script))
            throw new FileNotFoundException("The Worker service uninstall operation is missing from the installed package.", script);

        AppendLog("Worker service removal started before product uninstall.");
        try
        {
            using var process = Process.Start(CreateStartInfo(script))
                ?? throw new InvalidOperationException("The Worker service uninstall operation could not be started.");
            // On timeout the process is killed, with any kill error ignored, and a
            // TimeoutException is raised instead.
            if (!process.WaitForExit(HookProcessTimeoutMilliseconds))
            {
                try { process.Kill(); } catch { }
                throw new TimeoutException("The Worker service uninstall operation exceeded its time limit.");
            }
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"The Worker service uninstall operation failed with exit code {process.ExitCode}.");
            AppendLog("Worker service removal completed; customer data was preserved.");
        }
        catch (Exception exception)
        {
            AppendLog("Worker service removal failed: " + exception.GetType().Name + ": " + exception.Message);
            // Rethrown after logging so the caller still sees the failure.
            throw;
        }
    }

    private static ProcessStartInfo CreateStartInfo(string script)
    {
        // Uses the full path under the system folder rather than a PATH lookup.
        var powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        var elevated = IsAdministrator();
        var startInfo = new ProcessStartInfo
        {
            FileName = powershell,
            Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy RemoteSigned " +
                        $"-File \"{script}\" -ServiceName \"{WorkerServiceName}\" " +
                        $"-TimeoutSeconds {ServiceTimeoutSeconds}",
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = !elevated,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        if (startInfo.UseShellExecute) startInfo.Verb = "runas";
        return startInfo;
    }

    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Checks the current process token, so it is true only when this process holds
        // administrator rights.
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static void AppendLog(string message)
    {
        // Every logging error is swallowed so that a log failure never replaces the removal result
        // or exception.
        try
        {
            // Fixed ProgramData location, independent of CYRILIA_DATA_ROOT.
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Cyrilia", "WhatsApp", "Logs");
            Directory.CreateDirectory(directory);
            // Each line is a UTC round-trip timestamp, a bar, and the message.
            File.AppendAllText(Path.Combine(directory, "product-uninstall.log"), $"{DateTime.UtcNow:O} | {message}{Environment.NewLine}");
        }
        catch { }
    }
}
