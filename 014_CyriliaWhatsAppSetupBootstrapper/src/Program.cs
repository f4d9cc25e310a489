/*
 * Console entry point that installs the application from an MSI sitting beside the executable. It
 * picks the package and install root and builds the msiexec arguments before anything changes. It
 * then hands InstallationWorkflow three steps: stop the worker service, run msiexec, and run the
 * installed PowerShell script that prepares the product. Any exception is reported on stderr, and
 * the process waits for Enter before returning 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace Cyrilia.WhatsApp.SetupBootstrapper;

internal static class Program {
    public static int Main() {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Console.Title = "Cyrilia WhatsApp Installer";
        try {
            if (!Environment.Is64BitOperatingSystem) throw new InvalidOperationException("This installer requires Windows x64.");

            string installerDirectory = AppContext.BaseDirectory;
            string msiFile = FindMsi(installerDirectory);
            string installRoot = ChooseInstallRoot(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            // Computed before the worker is stopped, so an unreadable package or an undeterminable
            // product state aborts without touching the service.
            string msiArguments = MsiInstallation.CreateArguments(msiFile, installRoot);
            InstallationWorkflow.Run(StopWorkerBeforeReplacingFiles, () => {
                Console.WriteLine("Step 1/2: Installing Cyrilia WhatsApp files...");
                return RunAndWait("msiexec.exe", msiArguments,
                    installerDirectory, useShellExecute: false);
            }, () => {
                // The script is expected inside the files msiexec just installed, so it is looked
                // up only after step 1 has succeeded.
                string productScript = Path.Combine(
                    installRoot, "current", "Operations", "install_product.ps1");
                if (!File.Exists(productScript))
                    throw new InvalidOperationException(
                        "The Product/Worker installer was not found after MSI installation.");
                Console.WriteLine("Step 2/2: Preparing Product DB and checking Worker service...");
                return RunAndWait("powershell.exe",
                    "-NoProfile -ExecutionPolicy RemoteSigned -File " +
                    $"\"{productScript}\"",
                    Path.GetDirectoryName(productScript)!, useShellExecute: false);
            });

            Console.WriteLine(
                "Cyrilia WhatsApp, Product DB, and the Worker service were installed successfully.");
            Console.WriteLine(
                "Close this installer, then open Cyrilia WhatsApp from its shortcut without Administrator privileges.");
            return 0;
        } catch (Exception ex) {
            Console.Error.WriteLine("Installation did not complete. No secrets were printed.");
            Console.Error.WriteLine("Reason: " + ex.Message);
            Console.Error.WriteLine("The installer can be run again safely after the cause is resolved.");
            Console.WriteLine("Press Enter to close.");
            // Blocks until Enter so the console stays open with the error visible.
            Console.ReadLine();
            return 1;
        }
    }

    internal static string FindMsi(string installerDirectory) {
        string[] msiFiles = Directory.GetFiles(
            installerDirectory, "EvreVex.Cyrilia.WhatsApp.*.msi", SearchOption.TopDirectoryOnly);
        // Zero matches and several matches both fail, so a leftover package of another version
        // blocks the run.
        if (msiFiles.Length != 1)
            throw new InvalidOperationException(
                "Exactly one matching MSI file must be placed next to the installer.");
        return msiFiles[0];
    }

    internal static string ChooseInstallRoot(string programFiles) {
        string fresh = Path.Combine(programFiles, "EvreVex", "CyriliaWhatsApp");
        string legacy = Path.Combine(programFiles, "EvreVex", "Cyrilia WhatsApp");
        // An existing install under either folder name is reused, preferring the new name; with
        // neither present, the new name is used.
        return Directory.Exists(Path.Combine(fresh, "current")) ? fresh :
            Directory.Exists(Path.Combine(legacy, "current")) ? legacy : fresh;
    }

    private static void StopWorkerBeforeReplacingFiles() {
        using var worker = new ServiceController("Cyrilia.WhatsApp.Worker");
        ServiceControllerStatus status;
        // Error 1060 means the service is not installed, so there is nothing to stop.
        try { status = worker.Status; } catch (InvalidOperationException ex)
            when (ex.InnerException is System.ComponentModel.Win32Exception { NativeErrorCode: 1060 }) {
            return;
        }
        if (status == ServiceControllerStatus.Stopped) return;
        Console.WriteLine("Stopping Worker before replacing application files...");
        // A starting service gets up to 60 seconds to reach Running before Stop is sent;
        // WaitForStatus throws on timeout.
        if (status == ServiceControllerStatus.StartPending)
            worker.WaitForStatus(ServiceControllerStatus.Running,
                TimeSpan.FromSeconds(60));
        // A service that is already stopping only needs the wait. status is the value read once at
        // the top and is not refreshed.
        if (status != ServiceControllerStatus.StopPending) worker.Stop();
        worker.WaitForStatus(ServiceControllerStatus.Stopped,
            TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// Blocks until the process exits and returns its raw exit code for the caller to interpret.
    /// </summary>
    private static int RunAndWait(string fileName, string arguments, string workingDirectory,
        bool useShellExecute) {

        var start = new ProcessStartInfo {
            FileName = fileName, Arguments = arguments, WorkingDirectory = workingDirectory,
            UseShellExecute = useShellExecute
        };
        using var process = Process.Start(start) ?? throw new InvalidOperationException($"Could not start {fileName}.");
        process.WaitForExit();
        return process.ExitCode;
    }
}
