/*
 * Runs a Windows service start or stop with one repair-and-retry path for access denied. A denial
 * is any exception whose chain holds a Win32Exception with native error 5. Other exceptions pass
 * through unchanged from either attempt.
 */
using System.ComponentModel;

namespace Cyrilia.WhatsApp.Infrastructure.Windows.Updates;

public sealed class ServiceControlAuthorizationException(string message, Exception? innerException = null)
    : InvalidOperationException(message, innerException);

internal static class ServiceControlAuthorization
{
    /// <summary>
    /// Runs a start (restart true) or stop request. When Windows answers access denied (5), the
    /// repair callback runs once and the request is retried; a denial without repair, or after it,
    /// throws ServiceControlAuthorizationException.
    /// </summary>
    internal static async Task ExecuteAsync(
        string serviceName,
        bool restart,
        Action operation,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task>? onWindowsAccessDeniedAsync = null)
    {
        // Cancellation is checked only before the first attempt; after that the token reaches only
        // the repair callback.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            operation();
            return;
        }
        catch (Exception exception) when (IsAccessDenied(exception) && onWindowsAccessDeniedAsync is not null)
        {
            // After the repair finishes, control falls through to the single retry below.
            await onWindowsAccessDeniedAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsAccessDenied(exception))
        {
            throw Denied(serviceName, restart, exception);
        }

        // Second and last attempt: a denial here throws even though repair ran.
        try { operation(); }
        catch (Exception exception) when (IsAccessDenied(exception)) { throw Denied(serviceName, restart, exception); }
    }

    private static ServiceControlAuthorizationException Denied(string serviceName, bool restart, Exception exception)
        => new($"رفض Windows {(restart ? "تشغيل" : "إيقاف")} خدمة '{serviceName}'. شغّل البرنامج بصلاحية المسؤول.", exception);

    private static bool IsAccessDenied(Exception exception)
    {
        // Walks the InnerException chain, so a Win32Exception wrapped in another exception still
        // counts as a denial.
        for (Exception? current = exception; current is not null; current = current.InnerException)
            if (current is Win32Exception { NativeErrorCode: 5 }) return true;
        return false;
    }
}
