/*
 * Store for an account's daily-entry document rules, optionally narrowed to a group link;
 * SaveAsync returns the stored rule and DeleteAsync takes the rule expected to exist.
 */
using Cyrilia.WhatsApp.Application.Messaging;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IDailyEntryDocumentRuleStore
{
    Task<IReadOnlyList<DailyEntryDocumentRule>> ReadAsync(
        long accountId,
        long? groupLinkId,
        CancellationToken ct);

    Task<DailyEntryDocumentRule> SaveAsync(
        DailyEntryDocumentRule rule,
        CancellationToken ct);

    Task DeleteAsync(
        DailyEntryDocumentRule expected,
        CancellationToken ct);
}
