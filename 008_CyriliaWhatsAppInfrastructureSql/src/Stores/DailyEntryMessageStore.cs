/*
 * Prepares pending daily-entry events for turning into outbound messages. For each batch,
 * LoadPendingAsync reads the shared settings, the pending events and the document design once. It
 * then loads each event's account, resolves the delivery destinations, and plans each destination
 * with the rule of its account or group link. InsertIfNewAsync writes drafts and
 * MarkEventGeneratedAsync marks events, both through GenerationSql.
 */
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Pending daily-entry events with the destinations of their account ("DailyEntry" operation). An
/// event whose account has no enabled setting is skipped; no template or no destination blocks it.
/// Each destination is filled from its daily-entry rule (DailyEntryDestinationPlanner) with the
/// local DailyEntryNotice.v1 design.
/// </summary>
public sealed class DailyEntryMessageStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IDailyEntryMessageStore
{
    public async Task<IReadOnlyList<DailyEntryGenerationContext>> LoadPendingAsync(int batchSize, CancellationToken cancellationToken)
    {
        // The company profile and format options are read once and shared by every event's plans.
        var (company, options) = await GenerationSql.SettingsAsync(connectionFactory, dialect, cancellationToken).ConfigureAwait(false);
        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var contexts = new List<DailyEntryGenerationContext>();
        var rules = new DailyEntryDocumentRuleStore(connectionFactory, dialect);
        ResolvedDocumentTemplate? design = null;
        // The event type is passed as SQL literal text.
        var pending = await GenerationSql.PendingAsync(connection, dialect, "N'DailyEntry'", batchSize, cancellationToken).ConfigureAwait(false);
        // The design is resolved only when at least one event is pending, and then only once per
        // batch. With no events it stays null and the loop does not run.
        if (pending.Count > 0)
            design = await new DocumentTemplateManagementStore(connectionFactory, dialect).ResolveAsync(connection, null, DailyEntryDocumentBuilder.ReportCode,
                cancellationToken).ConfigureAwait(false);
        foreach (var e in pending)
        {
            // The account id comes from each event's payload. A null account means the DailyEntry
            // operation is not enabled for that account.
            var account = await GenerationSql.AccountAsync(connection, dialect, ReadAccountId(e.Payload), "DailyEntry", cancellationToken).ConfigureAwait(false);
            // Each group link becomes a group destination that carries the account's balance,
            // content mode and render format. Resolution is null only when the account is null.
            var resolution = account is null ? null : DailyEntryDeliveryPolicy.Resolve(account.Policy, account.Phones, account.ShowBalance,
                account.ContentMode, account.RenderFormat, account.Groups.Select(g => new DailyEntryDestinationPolicy(RecipientType.Group, g.Address,
                    account.ShowBalance, account.ContentMode, account.RenderFormat, g.GroupId, "AccountGroupLink", g.LinkId)), []);
            // The checks run in order: a missing account skips the event, a missing template
            // version blocks it, and a blocked policy blocks it. Otherwise the event is generated
            // with an empty reason. Because the account check comes first, resolution! is reached
            // only when resolution is set.
            var (disposition, reason) = account is null ? (DailyEntryGenerationDisposition.Skip, "AccountOperationNotEnabled")
                : account.TemplateVersionId is null ? (DailyEntryGenerationDisposition.Blocked, "MessageTemplateMissing")
                : resolution!.BlockedReason is { } blocked ? (DailyEntryGenerationDisposition.Blocked, blocked)
                : (DailyEntryGenerationDisposition.Generate, "");
            // Each destination takes the daily-entry rule of its account or group link.
            var destinations = new List<DailyEntryGenerationDestination>();
            foreach (var policy in disposition == DailyEntryGenerationDisposition.Generate ? resolution!.Destinations : [])
            {
                // Each destination reads its rule with its own GroupLinkId.
                var plan = DailyEntryDestinationPlanner.Plan(policy, account!.AccountId,
                    await rules.ReadCore(connection, null, account.AccountId, policy.GroupLinkId, null, cancellationToken).ConfigureAwait(false),
                    e.Payload, account.TemplateVersionId!.Value, account.TemplateText ?? "", design, company, options);
                if (plan.BlockedReason is not null) { (disposition, reason) = (DailyEntryGenerationDisposition.Blocked, plan.BlockedReason); break; }
                if (plan.Destination is not null) destinations.Add(plan.Destination);
            }
            // Every pending event yields exactly one context, even when it is skipped or blocked.
            // Destinations are kept only when the disposition is still Generate.
            contexts.Add(new(e.Id, e.Key, e.Payload, disposition, reason, account?.AccountId,
                disposition == DailyEntryGenerationDisposition.Generate ? destinations : [], company, FormatOptions: options));
        }
        return contexts;
    }

    /// <summary>
    /// An empty or null message text is stored as null. An attachment is passed as a tuple of file
    /// name, rendered document, hash and template version. Null is passed for four further
    /// arguments.
    /// </summary>
    public Task<bool> InsertIfNewAsync(OutboundMessageDraft draft, CancellationToken cancellationToken) =>
        GenerationSql.InsertAsync(connectionFactory, dialect, draft.BusinessEventId, draft.NotificationAccountId, draft.MessageTemplateVersionId,
            draft.RecipientType, draft.RecipientAddress, string.IsNullOrEmpty(draft.MessageText) ? null : draft.MessageText, draft.OutgoingIdempotencyKey,
            null, null, null, null, draft.PreparedTemplate,
            draft.Attachment is { } a ? (a.FileName, a.Document.Rendered, a.ContentHash, a.Document.DocumentTemplateVersionId) : null, cancellationToken);

    public Task MarkEventGeneratedAsync(long businessEventId, CancellationToken cancellationToken) =>
        GenerationSql.MarkGeneratedAsync(connectionFactory, dialect, businessEventId, cancellationToken);

    /// <summary>Exchange account of a daily-entry snapshot ({"DailyEntry": {"AccountId": ...}}).</summary>
    internal static long ReadAccountId(string payload)
    {
        // Throws when the payload lacks DailyEntry.AccountId or the value is not an integer. The
        // document is disposed when the method returns.
        using var document = JsonDocument.Parse(payload);
        return document.RootElement.GetProperty("DailyEntry").GetProperty("AccountId").GetInt64();
    }
}
