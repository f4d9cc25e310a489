/*
 * Removes the Worker service before the product is uninstalled. It runs a bundled PowerShell
 * script and waits for it, raising elevation only when the process is not already an
 * administrator. Start, finish and failure are each appended to a log file under
 * CommonApplicationData. Any failure is logged and rethrown, so the caller sees a missing script,
 * a timeout or a nonzero exit as an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace Cyrilia.WhatsApp.Desktop;

/// <summary>
/// Runs the bundled Worker-service removal operation synchronously before product uninstall.
/// </summary>
internal static class InstalledWorkerServiceLifecycle
{
    private const string WorkerServiceName = "Cyrilia.WhatsApp.Worker";
    /// <summary>
    /// Passed to the script as -TimeoutSeconds; it is separate from the 25-second limit this
    /// process waits for the script.
    /// </summary>
    private const int ServiceTimeoutSeconds = 12;
    private const int HookProcessTimeoutMilliseconds = 25_000;

    public static void RemoveBeforeUninstall()
    {
        var script = Path.Combine(AppContext.BaseDirectory, "Operations", "uninstall_worker_service.ps1");
        if (!File.Exists(script))
        {
            throw new FileNotFoundException("The Worker service uninstall operation is missing from the installed package.", script);
        }

        AppendLog("Worker service removal started before product uninstall.");
        try
        {
            // Process.Start can return null, which is turned into an exception here so the catch
            // block logs it.
            using var process = Process.Start(CreateStartInfo(script))
                ?? throw new InvalidOperationException("The Worker service uninstall operation could not be started.");
            // After 25,000 ms the script is killed; any error from Kill is ignored because the
            // TimeoutException reports the outcome.
            if (!process.WaitForExit(HookProcessTimeoutMilliseconds))
            {
                try { process.Kill(); } catch { }
                throw new TimeoutException("The Worker service uninstall operation exceeded its time limit.");
            }
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"The Worker service uninstall operation failed with exit code {process.ExitCode}.");
            }
            AppendLog("Worker service removal completed; customer data was preserved.");
        }
        catch (Exception exception)
        {
            AppendLog("Worker service removal failed: " + exception.GetType().Name + ": " + exception.Message);
            // The original exception is rethrown after logging its type name and message.
            throw;
        }
    }

    private static ProcessStartInfo CreateStartInfo(string script)
    {
        // Builds the full path to Windows PowerShell in the system directory rather than relying
        // on PATH.
        var powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
        var info = new ProcessStartInfo
        {
            FileName = powerShell,
            Arguments = "-NoProfile -NonInteractive -ExecutionPolicy RemoteSigned -File \"" + script + "\" -ServiceName \"" + WorkerServiceName + "\" " + $"-TimeoutSeconds {ServiceTimeoutSeconds}",
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = !IsAdministrator(),
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // Without administrator rights the shell-execute path with "runas" asks for elevation; an
        // administrator runs the script directly, where CreateNoWindow takes effect.
        if (info.UseShellExecute)
        {
            info.Verb = "runas";
        }
        return info;
    }

    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Any failure while logging is swallowed, so logging never replaces the real outcome; each
    /// line starts with a UTC timestamp in round-trip "O" format.
    /// </summary>
    private static void AppendLog(string message)
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Cyrilia", "WhatsApp", "Logs");
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "product-uninstall.log"), $"{DateTime.UtcNow:O} | {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
