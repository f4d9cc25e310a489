/*
 * Decides at startup whether an installed package has finished its elevated setup step. Runs that
 * are not right after install and are not Velopack installs skip the check. Otherwise a completion
 * marker under the data root counts as proof, and without it a bundled PowerShell script is run
 * with a UAC prompt. Startup succeeds only when that script exits with 0 and leaves the marker
 * behind. Every failure path shows a message box and returns false.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Cyrilia.WhatsApp.Desktop;

/// <summary>
/// Ensures an installed package has completed the Administrator installation operation.
/// </summary>
internal static class InstalledProductBootstrap
{
    private const string CompletionMarker = "product-installation.completed.json";

    /// <summary>
    /// Returns true when the application may go on starting.
    /// </summary>
    public static bool EnsureCompleted(bool firstRunAfterInstall)
    {
        if (!firstRunAfterInstall && !IsVelopackInstalled())
        {
            return true;
        }

        // This sits outside the try, so a relative CYRILIA_DATA_ROOT throws out of this method
        // instead of showing a message.
        var dataRoot = ResolveDataRoot();
        // Only the file's existence is checked; its contents are never read.
        var marker = Path.Combine(dataRoot, "UpdateState", CompletionMarker);
        if (File.Exists(marker))
        {
            return true;
        }

        // The script is looked up beside the running executable, not under the data root.
        var script = Path.Combine(AppContext.BaseDirectory, "Operations", "install_product.ps1");
        if (!File.Exists(script))
        {
            MessageBox.Show(
                "حزمة التثبيت لا تحتوي معالج تثبيت خدمة Worker. أعد تثبيت النسخة الصحيحة.",
                "Cyrilia.WhatsApp - Installation",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }

        // The text differs between a fresh install and an earlier setup that never finished, but
        // both show before the UAC prompt appears.
        MessageBox.Show(
            firstRunAfterInstall
                ? "سيطلب النظام الآن صلاحية Administrator لإكمال إعداد قاعدة البيانات وتركيب خدمة Worker."
                : "لم تكتمل تهيئة النظام أو تركيب خدمة Worker. سيعاد فتح معالج التثبيت بصلاحية Administrator.",
            "Cyrilia.WhatsApp - Installation",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

        try
        {
            // UseShellExecute must be true for the "runas" verb to request elevation; the data
            // root is passed quoted so paths with spaces survive.
            var info = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy RemoteSigned -File \"" + script + "\" -DataRoot \"" + dataRoot + "\"",
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory
            };
            using var process = Process.Start(info)
                ?? throw new InvalidOperationException("تعذر تشغيل معالج التثبيت.");
            // Blocks the calling thread with no timeout until the installer script exits.
            process.WaitForExit();
            // Both conditions are needed: an exit code of 0 with no marker file still counts as
            // failure.
            if (process.ExitCode == 0 && File.Exists(marker))
            {
                return true;
            }

            MessageBox.Show(
                "لم يكتمل تركيب خدمة Worker. لم يتم تشغيل التطبيق؛ أعد فتحه لإعادة المحاولة أو راجع سجل التثبيت.",
                "Cyrilia.WhatsApp - Installation",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            MessageBox.Show(
                "أُلغي طلب صلاحية Administrator، لذلك لم يتم تركيب خدمة Worker ولم يُشغّل التطبيق.",
                "Cyrilia.WhatsApp - Installation",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }
        catch (Exception)
        {
            MessageBox.Show(
                "تعذر تشغيل معالج تركيب خدمة Worker. راجع سجل التثبيت ثم أعد المحاولة.",
                "Cyrilia.WhatsApp - Installation",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Any exception from the Velopack locator is treated as "not installed".
    /// </summary>
    private static bool IsVelopackInstalled()
    {
        try
        {
            return Velopack.Locators.VelopackLocator.IsCurrentSet
                && Velopack.Locators.VelopackLocator.Current.CurrentlyInstalledVersion is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A blank variable falls back to CommonApplicationData\Cyrilia\WhatsApp; a set value is
    /// trimmed, must be rooted, and is normalised, so "C:\data\..\x" becomes "C:\x".
    /// </summary>
    private static string ResolveDataRoot()
    {
        var configured = Environment.GetEnvironmentVariable("CYRILIA_DATA_ROOT");
        var candidate = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Cyrilia", "WhatsApp")
            : configured.Trim();
        if (!Path.IsPathRooted(candidate))
        {
            throw new InvalidOperationException("CYRILIA_DATA_ROOT must be an absolute path.");
        }
        return Path.GetFullPath(candidate);
    }
}
