/*
 * Makes sure the installed product has finished its elevated setup before the application starts,
 * using a completion marker file under the data root as proof. When the app is neither on its
 * first run after install nor running from a Velopack installation, the check is skipped.
 * Otherwise a missing marker leads to running install_product.ps1 through an elevated PowerShell
 * and waiting for it to exit. The method returns true only if the marker already exists, or if the
 * script exits with 0 and the marker then exists, and it shows a message box on every other
 * outcome.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Velopack.Locators;

namespace Cyrilia.WhatsApp.Desktop;

internal static class InstalledProductBootstrap
{
    private const string CompletionMarker = "product-installation.completed.json";

    public static bool EnsureCompleted(bool firstRunAfterInstall)
    {
        // Outside an installed copy, for example when run from a build output, no setup is needed
        // unless Velopack reported a first run.
        if (!firstRunAfterInstall && !IsVelopackInstalled()) return true;
        // ResolveDataRoot can throw InvalidOperationException, which is not caught here and
        // reaches the filtered handler in Program.Main.
        var dataRoot = ResolveDataRoot();
        var marker = Path.Combine(dataRoot, "UpdateState", CompletionMarker);
        if (File.Exists(marker)) return true;

        var script = Path.Combine(AppContext.BaseDirectory, "Operations", "install_product.ps1");
        if (!File.Exists(script))
        {
            System.Windows.MessageBox.Show(
                "حزمة التثبيت لا تحتوي معالج تثبيت خدمة Worker. أعد تثبيت النسخة الصحيحة.",
                "Cyrilia.WhatsApp - Installation",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            return false;
        }

        System.Windows.MessageBox.Show(
            firstRunAfterInstall
                ? "سيطلب النظام الآن صلاحية Administrator لإكمال إعداد قاعدة البيانات وتركيب خدمة Worker."
                : "لم تكتمل تهيئة النظام أو تركيب خدمة Worker. سيعاد فتح معالج التثبيت بصلاحية Administrator.",
            "Cyrilia.WhatsApp - Installation",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);

        try
        {
            // UseShellExecute with the runas verb is what requests elevation; both paths go
            // through QuoteArgument so that spaces or quotes survive command-line parsing.
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy RemoteSigned -File {QuoteArgument(script)} -DataRoot {QuoteArgument(dataRoot)}",
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory
            };
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("تعذر تشغيل معالج التثبيت.");
            // Blocks until the installer finishes; this runs before the App is created, so no
            // window is waiting on it.
            process.WaitForExit();
            // Exit code 0 alone is not enough; the script must also have written the marker.
            if (process.ExitCode == 0 && File.Exists(marker)) return true;
            System.Windows.MessageBox.Show(
                "لم يكتمل تركيب خدمة Worker. لم يتم تشغيل التطبيق؛ أعد فتحه لإعادة المحاولة أو راجع سجل التثبيت.",
                "Cyrilia.WhatsApp - Installation",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            return false;
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            System.Windows.MessageBox.Show(
                "أُلغي طلب صلاحية Administrator، لذلك لم يتم تركيب خدمة Worker ولم يُشغّل التطبيق.",
                "Cyrilia.WhatsApp - Installation",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return false;
        }
        catch (Exception)
        {
            System.Windows.MessageBox.Show(
                "تعذر تشغيل معالج تركيب خدمة Worker. راجع سجل التثبيت ثم أعد المحاولة.",
                "Cyrilia.WhatsApp - Installation",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Builds one command-line argument using the backslash-and-quote escaping that Windows
    /// argument parsing expects. Backslashes are counted and written only once the next character
    /// is known: before a quote they are doubled plus one, so the quote is escaped; otherwise they
    /// are kept as they are; at the end they are doubled so the closing quote stays a quote.
    /// Examples: a"b becomes "a\"b", and C:\x\ becomes "C:\x\\".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var character in value)
        {
            if (character == '\\')
            {
                backslashes++;
                continue;
            }
            if (character == '"')
                builder.Append('\\', backslashes * 2 + 1);
            else
                builder.Append('\\', backslashes);
            builder.Append(character);
            backslashes = 0;
        }
        builder.Append('\\', backslashes * 2).Append('"');
        return builder.ToString();
    }

    private static bool IsVelopackInstalled()
    {
        // Any exception while querying the locator counts as not installed.
        try { return VelopackLocator.IsCurrentSet && VelopackLocator.Current.CurrentlyInstalledVersion is not null; }
        catch { return false; }
    }

    private static string ResolveDataRoot()
    {
        var configured = Environment.GetEnvironmentVariable("CYRILIA_DATA_ROOT");
        var value = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Cyrilia", "WhatsApp")
            : configured.Trim();
        // A relative CYRILIA_DATA_ROOT is rejected so the marker path cannot depend on the
        // working directory.
        if (!Path.IsPathRooted(value))
            throw new InvalidOperationException("CYRILIA_DATA_ROOT must be an absolute path.");
        // GetFullPath normalizes the rooted value, for example by collapsing .. segments.
        return Path.GetFullPath(value);
    }
}
