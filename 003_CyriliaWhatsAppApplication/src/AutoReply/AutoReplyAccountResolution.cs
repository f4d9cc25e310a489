/*
 * Result of resolving notification accounts for an auto-reply; SingleAccountId is set only when
 * exactly one candidate exists.
 */
namespace Cyrilia.WhatsApp.Application.AutoReply;
public sealed record AutoReplyAccountResolution(bool Allowed, string? IgnoreReason, IReadOnlyList<long> CandidateNotificationAccountIds)
{
    public long? SingleAccountId => CandidateNotificationAccountIds.Count == 1 ? CandidateNotificationAccountIds[0] : null;
}
