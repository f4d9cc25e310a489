/*
 * Provides the SQL steps of message generation. PendingAsync reads a batch of state-0 events of
 * the requested types, oldest id first. It splices its types argument verbatim into an IN list, so
 * callers pass ready-quoted literals. AccountAsync resolves the account, setting, phones, groups
 * and template on a connection the caller owns. InsertAsync queues one outbound message in its own
 * serializable transaction. MarkGeneratedAsync then moves the event from state 0 to 1 on a
 * separate connection, so each inserted message commits apart from the event's state change.
 */
using System.Data;
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Formatting;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// What message generation needs about the account an event belongs to: its enabled operation
/// setting, enabled phones (by the phone selection mode), enabled groups and the message template.
/// </summary>
internal sealed record GenerationAccount(long AccountId, long SettingId, bool ShowBalance, DeliveryDestinationPolicy Policy, TransferDeliveryContentMode ContentMode,
    RenderOutputFormat RenderFormat, IReadOnlyList<string> Phones, IReadOnlyList<(long GroupId, long LinkId, string Address)> Groups,
    long? TemplateVersionId, string? TemplateText);

/// <summary>
/// Stateless. Each method receives its connection or factory and dialect from the caller.
/// </summary>
internal static class GenerationSql
{
    /// <summary>Pending events of the given types with their snapshot, oldest first.</summary>
    internal static Task<List<(long Id, byte[] Key, string Type, string Payload)>> PendingAsync(DbConnection c, ISqlCommandDialect d, string types,
        int batch, CancellationToken ct) =>
        StoreSql.ListAsync(c, null, d, $"""
SELECT TOP (@Batch) e.BusinessEventId, e.BusinessEventKey, e.EventType, s.PayloadText
FROM dbo.BusinessEvent e JOIN dbo.BusinessDocumentSnapshot s ON s.BusinessDocumentSnapshotId = e.BusinessDocumentSnapshotId
WHERE e.State = 0 AND e.EventType IN ({types}) ORDER BY e.BusinessEventId;
""", r => (r.Long("BusinessEventId")!.Value, r.Bytes("BusinessEventKey")!, r.Str("EventType")!, r.Str("PayloadText")!), ct, ("Batch", DbType.Int32, batch));

    internal static async Task<(string CompanyName, MoneyFormatOptions Options)> SettingsAsync(ISqlConnectionFactory f, ISqlCommandDialect d, CancellationToken ct)
    {
        var settings = new ProductSettingReader(f, d);
        // A missing Company.DisplayName setting yields an empty name; money options load from the
        // same reader.
        return (await settings.GetStringAsync("Company.DisplayName", ct).ConfigureAwait(false) ?? "",
            await MoneyFormatOptions.LoadAsync(settings, ct).ConfigureAwait(false));
    }

    /// <summary>Null when no live, enabled account with this Exchange id has the operation enabled.</summary>
    internal static async Task<GenerationAccount?> AccountAsync(DbConnection c, ISqlCommandDialect d, long exchangeAccountId, string operation,
        CancellationToken ct)
    {
        // The Exchange id is matched through TRY_CONVERT, so a non-numeric ExchangeAccountId is
        // skipped instead of failing the query. If several live accounts match, the lowest
        // NotificationAccountId wins. A null RenderFormat falls back to Png, but a null
        // PhoneSelectionMode, DestinationPolicy or ContentMode would throw on .Value.
        var setting = (await StoreSql.ListAsync(c, null, d, """
SELECT TOP (1) a.NotificationAccountId, o.AccountOperationSettingId, o.ShowBalance, o.PhoneSelectionMode, o.DestinationPolicy, o.ContentMode, o.RenderFormat
FROM dbo.NotificationAccount a JOIN dbo.AccountOperationSetting o ON o.NotificationAccountId = a.NotificationAccountId
WHERE TRY_CONVERT(bigint, a.ExchangeAccountId) = @Exchange AND a.IsEnabled = 1 AND a.DeletedUtc IS NULL
    AND o.OperationCode = @Operation AND o.IsEnabled = 1 AND o.DeletedUtc IS NULL
ORDER BY a.NotificationAccountId;
""", r => (Id: r.Long("NotificationAccountId")!.Value, Setting: r.Long("AccountOperationSettingId")!.Value, Balance: r.Bool("ShowBalance"), Mode: r.Byte("PhoneSelectionMode")!.Value,
            Policy: (DeliveryDestinationPolicy)r.Byte("DestinationPolicy")!.Value, Content: (TransferDeliveryContentMode)r.Byte("ContentMode")!.Value,
            Format: (RenderOutputFormat)(r.Byte("RenderFormat") ?? (byte)RenderOutputFormat.Png)), ct,
            ("Exchange", DbType.Int64, exchangeAccountId), ("Operation", DbType.String, operation)).ConfigureAwait(false)).ToArray();
        // With no enabled account and operation setting the result is null, and no further query
        // runs.
        if (setting.Length == 0) return null;
        var s = setting[0];
        // The mode decides which enabled phones are kept: 0 keeps only the primary, 1 keeps all of
        // them, and 2 keeps those flagged IsSelected. Any other mode returns none. For example,
        // mode 0 with phones A (primary) and B returns only A.
        var phones = await StoreSql.ListAsync(c, null, d, """
SELECT NormalizedPhone FROM dbo.AccountPhone
WHERE NotificationAccountId = @Account AND IsEnabled = 1 AND (@Mode = 1 OR (@Mode = 0 AND IsPrimary = 1) OR (@Mode = 2 AND IsSelected = 1))
ORDER BY AccountPhoneId;
""", r => r.Str("NormalizedPhone")!, ct, ("Account", DbType.Int64, s.Id), ("Mode", DbType.Byte, s.Mode)).ConfigureAwait(false);
        // Only enabled links to enabled groups are returned, in link-id order. The address is the
        // group's ProviderGroupId.
        var groups = await StoreSql.ListAsync(c, null, d, """
SELECT g.WhatsAppGroupId, l.AccountGroupLinkId, g.ProviderGroupId FROM dbo.AccountGroupLink l
JOIN dbo.WhatsAppGroup g ON g.WhatsAppGroupId = l.WhatsAppGroupId AND g.IsEnabled = 1
WHERE l.NotificationAccountId = @Account AND l.IsEnabled = 1 ORDER BY l.AccountGroupLinkId;
""", r => (r.Long("WhatsAppGroupId")!.Value, r.Long("AccountGroupLinkId")!.Value, r.Str("ProviderGroupId")!), ct,
            ("Account", DbType.Int64, s.Id)).ConfigureAwait(false);
        // Considers assignments for this operation that are not tied to a group and are either for
        // this account or global. Account-specific ones sort first, then higher Priority, then the
        // newest assignment. For example, an account assignment with Priority 1 beats a global one
        // with Priority 10.
        var template = (await StoreSql.ListAsync(c, null, d, """
SELECT TOP (1) v.MessageTemplateVersionId, v.TemplateText FROM dbo.TemplateAssignment t
JOIN dbo.MessageTemplateVersion v ON v.MessageTemplateVersionId = t.MessageTemplateVersionId
JOIN dbo.MessageTemplate m ON m.MessageTemplateId = v.MessageTemplateId AND m.IsActive = 1
WHERE t.OperationCode = @Operation AND t.IsEnabled = 1 AND t.WhatsAppGroupId IS NULL
    AND (t.NotificationAccountId = @Account OR t.NotificationAccountId IS NULL)
ORDER BY CASE WHEN t.NotificationAccountId IS NULL THEN 1 ELSE 0 END, t.Priority DESC, t.TemplateAssignmentId DESC;
""", r => (Id: r.Long("MessageTemplateVersionId"), Text: r.Str("TemplateText")), ct, ("Operation", DbType.String, operation),
            ("Account", DbType.Int64, s.Id)).ConfigureAwait(false)).FirstOrDefault();
        // FirstOrDefault on a value tuple gives (null, null) when no template matches. In that
        // case the account is still returned, with a null template id and text.
        return new(s.Id, s.Setting, s.Balance, s.Policy, s.Content, s.Format, phones, groups, template.Id, template.Text);
    }

    /// <summary>Queues one generated message unless its idempotency key exists; records the account
    /// work stamp. Returns false for a duplicate.</summary>
    internal static async Task<bool> InsertAsync(ISqlConnectionFactory f, ISqlCommandDialect d, long eventId, long accountId, long templateVersionId,
        RecipientType recipientType, string recipient, string? text, byte[] key, TransferDeliveryContentMode? contentMode, RenderOutputFormat? format,
        bool? includeBalance, Application.Accounts.AccountWorkStamp? stamp, PreparedTemplateDelivery? template,
        (string FileName, RenderedDocument Document, byte[] Hash, long? DocumentTemplateVersionId)? attachment, CancellationToken ct)
    {
        await using var c = await f.OpenAsync(ct).ConfigureAwait(false);
        // The guard reads below run under serializable isolation, so what they read stays locked
        // until commit or rollback.
        await using var t = await c.BeginTransactionAsync(IsolationLevel.Serializable, ct).ConfigureAwait(false);
        await AccountWorkGuard.EnterAsync(c, t, d, ct).ConfigureAwait(false);
        // A message with the same idempotency key already exists. Returning false disposes the
        // transaction uncommitted, which rolls it back.
        if (await AccountDeletionGuard.MessageExistsAsync(c, t, d, key, ct).ConfigureAwait(false)) return false;
        await AccountDeletionGuard.RequireAvailableAsync(c, t, d, accountId, ct).ConfigureAwait(false);
        // The caller's stamp is checked here. The current value it returns is recorded again after
        // the insert.
        var current = await AccountWorkGuard.RequireDraftAsync(c, t, d, accountId, stamp, ct).ConfigureAwait(false);
        // INSERT…SELECT copies the event's EventType into RoutingOperationCode and writes a row
        // only when the event id exists. State 0 with AvailableUtc set to now makes the message
        // available at once. Null content mode, format and balance are stored as NULL.
        var id = Convert.ToInt64(await StoreSql.ScalarAsync(c, t, d, """
INSERT dbo.OutboundMessage(BusinessEventId, NotificationAccountId, MessageTemplateVersionId, SourceKind, RecipientType, RecipientAddress,
    MessageText, RoutingOperationCode, ContentMode, RenderFormat, IncludeBalance, State, OutgoingIdempotencyKey, AvailableUtc)
SELECT @Event, @Account, @Template, 0, @Type, @Recipient, @Text, EventType, @Content, @Format, @Balance, 0, @Key, SYSUTCDATETIME()
FROM dbo.BusinessEvent WHERE BusinessEventId = @Event;
SELECT CAST(SCOPE_IDENTITY() AS bigint);
""", ct, ("Event", DbType.Int64, eventId), ("Account", DbType.Int64, accountId), ("Template", DbType.Int64, templateVersionId),
            ("Type", DbType.Byte, (byte)recipientType), ("Recipient", DbType.String, recipient), ("Text", DbType.String, text),
            ("Content", DbType.Byte, (byte?)contentMode), ("Format", DbType.Byte, (byte?)format), ("Balance", DbType.Boolean, includeBalance),
            ("Key", DbType.Binary, key)).ConfigureAwait(false));
        // The attachment and the template request use the new id and the same transaction, so they
        // roll back together with the message.
        if (attachment is { } a) await AttachAsync(c, t, d, id, a.DocumentTemplateVersionId, a.FileName, a.Document, a.Hash, ct).ConfigureAwait(false);
        if (template is not null) await OutboundTemplateRequestWriter.InsertAsync(c, t, d, id, template, ct).ConfigureAwait(false);
        // Records the work against the value from RequireDraftAsync. The commit then makes every
        // step of this method durable together.
        await AccountWorkGuard.RecordAsync(c, t, d, Application.Accounts.AccountWorkKind.OutboundMessage, id, current, ct).ConfigureAwait(false);
        await t.CommitAsync(ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Runs inside the caller's transaction and writes DeliveryKind 0. Content type and format come
    /// from the rendered document, and the document template version may be null.
    /// </summary>
    internal static Task<int> AttachAsync(DbConnection c, DbTransaction t, ISqlCommandDialect d, long messageId, long? documentTemplateVersionId,
        string fileName, RenderedDocument document, byte[] hash, CancellationToken ct) =>
        StoreSql.ExecuteAsync(c, t, d, """
INSERT dbo.OutboundAttachment(OutboundMessageId, DocumentTemplateVersionId, FileName, ContentType, RenderFormat, RenderedBytes, ContentHash, DeliveryKind)
VALUES(@Id, @Version, @File, @Type, @Format, @Bytes, @Hash, 0);
""", ct, ("Id", DbType.Int64, messageId), ("Version", DbType.Int64, documentTemplateVersionId), ("File", DbType.String, fileName),
            ("Type", DbType.String, document.ContentType), ("Format", DbType.Byte, (byte)document.Format), ("Bytes", DbType.Binary, document.Bytes),
            ("Hash", DbType.Binary, hash));

    /// <summary>
    /// The State = 0 condition makes a repeat call a no-op. The count is 1 when the event changed
    /// and 0 otherwise.
    /// </summary>
    internal static Task<int> MarkGeneratedAsync(ISqlConnectionFactory f, ISqlCommandDialect d, long eventId, CancellationToken ct) =>
        StoreSql.ExecuteAsync(f, d, "UPDATE dbo.BusinessEvent SET State = 1 WHERE BusinessEventId = @Event AND State = 0;", ct,
            ("Event", DbType.Int64, eventId));
}
