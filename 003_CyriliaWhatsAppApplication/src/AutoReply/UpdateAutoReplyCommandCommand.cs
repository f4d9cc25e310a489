/*
 * Carries a row-versioned update for an auto-reply command, validates its optional processing
 * notice, and shapes the mutation results and request drafts.
 */
namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed record UpdateAutoReplyCommandCommand(
    long AutoReplyCommandId,
    bool IsActive,
    string TextReply,
    byte[] RowVersion)
{
    public bool? ProcessingNoticeEnabled { get; init; }
    public string? ProcessingNoticeText { get; init; }
}

/// <summary>Validation for the per-command processing notice.</summary>
public static class AutoReplyProcessingNotice
{
    public const string DefaultText =
        "تم استلام طلبك، جارٍ تجهيزه وسنرسل النتيجة عند اكتمال المعالجة.";
    public const int MaxTextLength = 1000;

    /// <summary>
    /// Returns null when valid and a message otherwise. The length check runs first, so
    /// 1001-character text fails on length whether or not the notice is enabled. Enabled with null
    /// or whitespace text fails the second check.
    /// </summary>
    public static string? ValidationError(bool enabled, string? text)
    {
        if (text?.Length > MaxTextLength)
            return $"نص إشعار المعالجة يجب ألا يتجاوز {MaxTextLength} حرف.";
        if (enabled && string.IsNullOrWhiteSpace(text))
            return "أدخل نص إشعار بدء المعالجة أو عطّل الإشعار.";
        return null;
    }
}

public sealed record AutoReplyMutationResult(
    bool Succeeded,
    bool ConcurrencyConflict,
    byte[]? NewRowVersion,
    string? ErrorCode)
{
    /// <summary>
    /// A conflict result carries no new row version and always uses the same error code.
    /// </summary>
    public static AutoReplyMutationResult Conflict()
        => new(false, true, null, "CONCURRENCY_CONFLICT");
}

public sealed record AutoReplyRequestDraft(
    long IncomingMessageId,
    long AutoReplyCommandId,
    long? NotificationAccountId,
    IReadOnlyList<long> CandidateNotificationAccountIds,
    string ParsedCommandToken,
    string RawArgumentsText);
