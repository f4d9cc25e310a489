/*
 * Repairs the access rights on the worker's installed files by running a hidden, elevated Windows
 * PowerShell. The script compiles an embedded C# resource and calls its RepairService method with
 * the installation directory and the service name. CreateStartInfo builds that command, and
 * RepairAsync runs it on the thread pool, waits up to 90 seconds, and turns a timeout or a nonzero
 * exit code into ServiceControlAuthorizationException.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;

namespace Cyrilia.WhatsApp.Infrastructure.Windows.Updates;

internal static class WorkerBinaryAccessRepair
{
    internal static async Task RepairAsync(string serviceName, CancellationToken cancellationToken)
    {
        // Cancellation is checked only before launch. Once the process has started, the wait
        // cannot be cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        var command = CreateStartInfo(AppContext.BaseDirectory, serviceName);
        await Task.Run(() =>
        {
            using var process = Process.Start(command) ?? throw new ServiceControlAuthorizationException("تعذر بدء إصلاح صلاحية ملفات Worker.");
            // On timeout the process is not killed here; disposing the handle leaves it running.
            if (!process.WaitForExit(90_000)) throw new ServiceControlAuthorizationException("انتهت مهلة إصلاح صلاحيات Worker؛ لم تتم إعادة تشغيل الخدمة. انتظر اكتمال أمر الإصلاح ثم أعد المحاولة.");
            // Exit code 12 comes from the script's runtime-switch checks and gets its own message.
            // Code 10 (loading or compiling failed), code 11 (RepairService threw) and any other
            // code share the generic message.
            if (process.ExitCode != 0) throw new ServiceControlAuthorizationException(process.ExitCode == 12
                ? "تحتاج بيئة Windows إلى تحديثات حماية .NET Framework قبل إصلاح صلاحيات Worker تلقائيًا؛ لم تُعد محاولة تشغيل الخدمة."
                : $"تعذر إصلاح صلاحيات Worker بأمان (رمز {process.ExitCode}). تحقق من مسار تثبيت الخدمة وعدم وجود روابط ملفات أو ملفات قيد الاستخدام؛ لم تُعد محاولة تشغيل الخدمة.");
        }).ConfigureAwait(false);
    }

    internal static ProcessStartInfo CreateStartInfo(string installationDirectory, string serviceName)
    {
        static string Encoded(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        // The resource text is gzip-compressed and then base64-encoded so it can be embedded in
        // the script, which reverses both steps before Add-Type.
        using var source = typeof(WorkerBinaryAccessRepair).Assembly.GetManifestResourceStream("WorkerBinaryAclNative.cs")
            ?? throw new InvalidOperationException("Worker binary ACL repair resource is missing.");
        using var compressed = new MemoryStream();
        using (var gzip = new GZipStream(compressed, CompressionMode.Compress, leaveOpen: true))
            source.CopyTo(gzip);
        var sourceText = Convert.ToBase64String(compressed.ToArray());
        // The directory and service name are passed as UTF-8 base64 and decoded inside the script,
        // so quotes in them cannot break the PowerShell string literals. The script exits with 12
        // if the switch type or property is missing or the property reads true, 10 on any load or
        // compile failure, 11 if RepairService throws, and 0 on success.
        var script = $"$ErrorActionPreference='Stop';try{{[AppContext]::SetSwitch('Switch.System.DisableTempFileCollectionDirectoryFeature',$false);$t=[ComponentModel.Component].Assembly.GetType('System.LocalAppContextSwitches');if($null -eq $t){{exit 12}};$p=$t.GetProperty('DisableTempFileCollectionDirectoryFeature');if($null -eq $p -or $p.GetValue($null,$null)){{exit 12}};$b=[Convert]::FromBase64String('{sourceText}');$m=New-Object IO.MemoryStream(,$b);$g=New-Object IO.Compression.GZipStream($m,[IO.Compression.CompressionMode]::Decompress);$r=New-Object IO.StreamReader($g);$s=$r.ReadToEnd();$r.Dispose();$m.Dispose();Add-Type -TypeDefinition $s -ErrorAction Stop;}}catch{{exit 10}};try{{[Cyrilia.WhatsApp.Infrastructure.Windows.Updates.WorkerBinaryAclNative]::RepairService([Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('{Encoded(installationDirectory)}')),[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('{Encoded(serviceName)}')));exit 0}}catch{{exit 11}}";
        return new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            Arguments = "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
            WorkingDirectory = Environment.SystemDirectory,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };
    }
}
