/*
 * Prepares outbound transfer messages from pending business events, and completes the attachments
 * of messages already queued, using SQL in GenerationSql and StoreSql. TransferMessageStore loads
 * each pending event with its snapshot, account settings and destinations, and decides whether to
 * generate, skip or block it. The caller then inserts drafts through InsertIfNewAsync and marks
 * the event through MarkEventGeneratedAsync. TransferAttachmentStore lists queued messages that
 * still lack an attachment, together with the data needed to render one. CompleteAttachmentAsync
 * stores the rendered document at most once per message.
 */
using System.Data;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Pending transfer events with the destinations of their account. An event whose account has no
/// enabled setting for the operation is skipped; one without a message template is blocked. No
/// saved (or only an unconfigured) template binding leaves the local text and file.
/// </summary>
public sealed class TransferMessageStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : ITransferMessageStore
{
    public async Task<IReadOnlyList<TransferGenerationContext>> LoadPendingAsync(int batchSize, CancellationToken cancellationToken)
    {
        // The company data and options are read on their own connection before the event loop, and
        // the same values go into every context.
        var (company, options) = await GenerationSql.SettingsAsync(connectionFactory, dialect, cancellationToken).ConfigureAwait(false);
        // This connection is held for the whole loop, while the settings read and the binding
        // store open connections of their own through the factory.
        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var contexts = new List<TransferGenerationContext>();
        var bindings = new TemplateDeliveryBindingResolver(new TemplateDeliveryBindingStore(connectionFactory, dialect));
        // Only the two transfer event types are taken, at most batchSize events.
        foreach (var e in await GenerationSql.PendingAsync(connection, dialect, "N'TransferOutgoing', N'TransferDisbursed'", batchSize, cancellationToken).ConfigureAwait(false))
        {
            // The snapshot is parsed before the account lookup because the account id comes from
            // it. A payload without a Transfer object throws and stops the whole batch.
            var snapshot = ReadSnapshot(e.Type, e.Payload);
            var account = await GenerationSql.AccountAsync(connection, dialect, snapshot.AccountId, e.Type, cancellationToken).ConfigureAwait(false);
            // For example: no account row gives Skip with AccountOperationNotEnabled; an account
            // with a null TemplateVersionId gives Blocked with MessageTemplateMissing; anything
            // else gives Generate with an empty reason.
            var (disposition, reason) = account is null ? (TransferGenerationDisposition.Skip, "AccountOperationNotEnabled")
                : account.TemplateVersionId is null ? (TransferGenerationDisposition.Blocked, "MessageTemplateMissing")
                : (TransferGenerationDisposition.Generate, "");
            // The operation's template delivery binding, when one is saved, goes with every destination.
            TemplateDeliveryBinding? binding = null;
            // Bindings are resolved only for events that will generate. The account is non-null
            // here because Generate is chosen only when the account was found.
            if (disposition == TransferGenerationDisposition.Generate)
                try
                {
                    // The event type string is parsed into a ManualTemplateDocumentKind, so an
                    // event type that is not a member name makes Enum.Parse throw. A binding that
                    // is not ready is caught below and leaves the binding null, so the local text
                    // and file are used.
                    binding = (await bindings.ResolveAsync(new(TemplateProducerKind.AccountOperation, account!.SettingId),
                        Enum.Parse<ManualTemplateDocumentKind>(e.Type), cancellationToken).ConfigureAwait(false)).Binding;
                }
                catch (TemplateBindingNotReadyException) { }
            // Skipped and blocked events get no destinations. Otherwise each resolved recipient
            // gets a destination carrying the template version, the text (empty when null), the
            // display options and the shared binding.
            var destinations = disposition != TransferGenerationDisposition.Generate ? [] :
                DeliveryDestinationResolver.Resolve(account!.Policy, account.Phones, account.Groups.Select(x => x.Address))
                    .Select(x => new TransferGenerationDestination(account.TemplateVersionId!.Value, account.TemplateText ?? "", x.RecipientType,
                        x.RecipientAddress, account.ShowBalance, account.ContentMode, account.RenderFormat, binding)).ToArray();
            // A context is added for every event, whatever its disposition, so the caller also
            // sees skips and blocks. AccountId is null when no account was found.
            contexts.Add(new(e.Id, e.Key, disposition, reason, account?.AccountId, snapshot, destinations, company, null, options));
        }
        return contexts;
    }

    /// <summary>
    /// File-only content, or an empty text, stores NULL as the message text. An attachment is
    /// passed with a null fourth element, and a draft without one passes null.
    /// </summary>
    public Task<bool> InsertIfNewAsync(TransferOutboundMessageDraft draft, CancellationToken cancellationToken) =>
        GenerationSql.InsertAsync(connectionFactory, dialect, draft.BusinessEventId, draft.NotificationAccountId, draft.MessageTemplateVersionId,
            draft.RecipientType, draft.RecipientAddress,
            draft.ContentMode == TransferDeliveryContentMode.FileOnly || string.IsNullOrEmpty(draft.MessageText) ? null : draft.MessageText,
            draft.OutgoingIdempotencyKey, draft.ContentMode, draft.RenderFormat, draft.IncludeBalance, draft.WorkStamp, draft.Template,
            draft.Attachment is { } a ? (a.FileName, a.Document, a.ContentHash, null) : null, cancellationToken);

    public Task MarkEventGeneratedAsync(long businessEventId, CancellationToken cancellationToken) =>
        GenerationSql.MarkGeneratedAsync(connectionFactory, dialect, businessEventId, cancellationToken);

    /// <summary>Reads the "Transfer" object of a transfer event snapshot (receiving and operation
    /// candidates share the field names); the event type comes from the event row.</summary>
    internal static TransferGenerationSnapshot ReadSnapshot(string eventType, string payload)
    {
        // The document is disposed on return; only the deserialized record leaves the method.
        using var document = JsonDocument.Parse(payload);
        // EventType is set from the event row with a with-expression, so any value the JSON held
        // for it is replaced.
        return document.RootElement.GetProperty("Transfer").Deserialize<TransferGenerationSnapshot>()! with { EventType = eventType };
    }
}

/// <summary>
/// Transfer messages queued with a file content mode but no attachment yet (a provider template
/// carries its own document). Completion adds the
/// attachment once; a message that already has one gives false.
/// </summary>
public sealed class TransferAttachmentStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : ITransferAttachmentStore
{
    public async Task<IReadOnlyList<TransferAttachmentRenderContext>> LoadPendingAttachmentsAsync(int batchSize, CancellationToken cancellationToken)
    {
        // Only the company part of the settings is needed for rendering.
        var (company, _) = await GenerationSql.SettingsAsync(connectionFactory, dialect, cancellationToken).ConfigureAwait(false);
        // A message qualifies while its State, ContentMode and PayloadKind match the listed values
        // and it has no attachment row yet. The newest assignment for the event type supplies the
        // document template version. A missing version is read as 0, and a NULL RenderFormat as 1.
        // Rows come in ascending message id order, at most @Batch of them.
        return await StoreSql.ListAsync(connectionFactory, dialect, """
SELECT TOP (@Batch) m.OutboundMessageId, e.EventType, s.PayloadText, m.IncludeBalance, m.RenderFormat,
    (SELECT TOP (1) v.DocumentTemplateVersionId FROM dbo.DocumentTemplateAssignment x
        JOIN dbo.DocumentTemplateVersion v ON v.DocumentTemplateVersionId = x.DocumentTemplateVersionId
        WHERE x.ReportCode = e.EventType ORDER BY x.UpdatedUtc DESC) DocumentTemplateVersionId
FROM dbo.OutboundMessage m
JOIN dbo.BusinessEvent e ON e.BusinessEventId = m.BusinessEventId AND e.EventType IN (N'TransferOutgoing', N'TransferDisbursed')
JOIN dbo.BusinessDocumentSnapshot s ON s.BusinessDocumentSnapshotId = e.BusinessDocumentSnapshotId
WHERE m.State = 0 AND m.ContentMode IN (0, 1) AND m.PayloadKind = 0 AND NOT EXISTS (SELECT 1 FROM dbo.OutboundAttachment a WHERE a.OutboundMessageId = m.OutboundMessageId)
ORDER BY m.OutboundMessageId;
""", r => new TransferAttachmentRenderContext(r.Long("OutboundMessageId")!.Value, r.Long("DocumentTemplateVersionId") ?? 0,
            TransferMessageStore.ReadSnapshot(r.Str("EventType")!, r.Str("PayloadText")!), company, r.Bool("IncludeBalance"),
            (Application.Rendering.RenderOutputFormat)(r.Byte("RenderFormat") ?? 1)), cancellationToken, ("Batch", DbType.Int32, batchSize)).ConfigureAwait(false);
    }

    public async Task<bool> CompleteAttachmentAsync(TransferAttachmentCompletion completion, CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The serializable transaction, together with UPDLOCK and HOLDLOCK on the check, keeps the
        // check and the insert together, so two workers finishing the same message cannot both
        // attach.
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);
        // When an attachment already exists, the method returns false and the transaction is
        // disposed without a commit.
        if (await StoreSql.ScalarAsync(connection, transaction, dialect,
                "SELECT TOP (1) 1 FROM dbo.OutboundAttachment WITH (UPDLOCK, HOLDLOCK) WHERE OutboundMessageId = @Id;", cancellationToken,
                ("Id", DbType.Int64, completion.OutboundMessageId)).ConfigureAwait(false) is not null) return false;
        // A version id of 0, which the listing gives when no assignment exists, is stored as NULL.
        await GenerationSql.AttachAsync(connection, transaction, dialect, completion.OutboundMessageId,
            completion.DocumentTemplateVersionId == 0 ? null : completion.DocumentTemplateVersionId, completion.FileName, completion.RenderedDocument,
            completion.ContentHash, cancellationToken).ConfigureAwait(false);
        // The attachment only becomes visible after the commit; a failure before this point leaves
        // the transaction rolled back when it is disposed.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }
}
