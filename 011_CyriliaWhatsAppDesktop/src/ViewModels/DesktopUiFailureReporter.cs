using Microsoft.Extensions.Logging;
using Cyrilia.WhatsApp.Application.Security;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// A failure as shown to the operator: message, suggested action and reason code.
/// </summary>
public sealed record DesktopUiFailure(string ReasonCode, string Message, string SuggestedAction)
{
    public string DisplayText => $"{Message} الإجراء المقترح: {SuggestedAction} رمز الحالة: {ReasonCode}.";
}

/// <summary>
/// Logs a UI failure (the exception type only, never its message) and returns its display text.
/// </summary>
internal static class DesktopUiFailureReporter
{
    public static DesktopUiFailure Capture(ILogger logger, Exception exception, string operation,
        string reasonCode, string message, string suggestedAction)
    {
        logger.LogError(DesktopLogEvents.UiOperationFailed,
            "Desktop UI operation failed. DesktopOperation={DesktopOperation} ReasonCode={ReasonCode} FailureType={FailureType}",
            operation, reasonCode, exception.GetType().Name);
        return new(reasonCode, message, suggestedAction);
    }

    public static DesktopUiFailure ExpectedFailure(ILogger logger, string operation,
        string reasonCode, string message, string suggestedAction)
    {
        logger.LogWarning(DesktopLogEvents.UiOperationFailed,
            "Desktop UI operation was refused. DesktopOperation={DesktopOperation} ReasonCode={ReasonCode}",
            operation, reasonCode);
        return new(reasonCode, message, suggestedAction);
    }

    public static DesktopUiFailure AuthorizationDenied(ILogger logger, OperationalOperation operation,
        OperationalAuthorizationDecision decision)
    {
        logger.LogWarning(DesktopLogEvents.AuthorizationDenied,
            "Desktop operation denied. Operation={Operation} ReasonCode={ReasonCode}",
            operation, decision.ReasonCode);
        return new(decision.ReasonCode, decision.UserMessage, decision.SuggestedAction);
    }
}
