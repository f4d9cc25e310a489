/*
 * Immutable record of one auto-reply request: its sender, account, state byte, attempt count and
 * timestamps.
 */
namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed record AutoReplyRecentRequest(
    long AutoReplyRequestId,
    string ActionCode,
    string AccountName,
    string SenderAddress,
    byte State,
    int AttemptCount,
    DateTime CreatedUtc,
    DateTime? CompletedUtc);
