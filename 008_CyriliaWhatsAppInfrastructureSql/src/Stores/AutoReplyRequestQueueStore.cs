/*
 * Leases auto-reply requests to workers and finishes them. Claiming marks a batch of due requests
 * as leased with a new token and returns them joined with their command and incoming message. A
 * worker then either completes the request, which queues an outbound reply and closes the request
 * in one serializable transaction, or fails it to a chosen next state. Both finishing paths match
 * the lease token, so a worker whose lease was reset by RecoverExpiredAsync and re-claimed cannot
 * overwrite the new holder. The three Complete variants differ only in the payload they add once
 * the outbound row exists.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Domain.AutoReply;
using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Lease queue over dbo.AutoReplyRequest. Completing queues the reply as an outbound message under
/// its idempotency key (a replay returns the stored message) and closes the request in one transaction.
/// </summary>
public sealed class AutoReplyRequestQueueStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IAutoReplyRequestQueueStore
{
    private const string Claim = """
DECLARE @Now datetime2(3) = SYSUTCDATETIME();
DECLARE @Claimed TABLE(Id bigint);
WITH due AS (
    SELECT TOP (@Batch) r.* FROM dbo.AutoReplyRequest r WITH (UPDLOCK, READPAST, ROWLOCK)
    JOIN dbo.AutoReplyCommand c ON c.AutoReplyCommandId = r.AutoReplyCommandId
    WHERE r.State IN (0, 4) AND r.AvailableUtc <= @Now
        AND (@Action IS NULL OR c.ActionCode = @Action) AND (@Business = 1 OR c.HandlerKind <> 0)
    ORDER BY r.AvailableUtc, r.AutoReplyRequestId
) UPDATE due SET State = 1, AttemptCount = AttemptCount + 1, LeaseOwner = @Owner, LeaseToken = NEWID(),
    LeaseExpiresUtc = DATEADD(second, @Seconds, @Now)
OUTPUT inserted.AutoReplyRequestId INTO @Claimed;
SELECT r.AutoReplyRequestId, r.IncomingMessageId, r.AutoReplyCommandId, c.ActionCode, c.HandlerKind, c.TextReply, r.NotificationAccountId,
    r.ParsedCommandToken, r.RawArgumentsText, r.AttemptCount, r.LeaseToken, i.ConversationType, i.SenderNormalizedPhone,
    i.GroupMemberNormalizedPhone, i.ProviderConversationId, i.ProviderMessageId, i.ReceiverDeviceAddress
FROM @Claimed x JOIN dbo.AutoReplyRequest r ON r.AutoReplyRequestId = x.Id
JOIN dbo.AutoReplyCommand c ON c.AutoReplyCommandId = r.AutoReplyCommandId
JOIN dbo.IncomingMessage i ON i.IncomingMessageId = r.IncomingMessageId
ORDER BY r.AutoReplyRequestId;
""";

    /// <summary>
    /// Claims requests for any action code. When includeBusinessQueries is false, commands with
    /// handler kind 0 are left out.
    /// </summary>
    public Task<IReadOnlyList<ClaimedAutoReplyRequest>> ClaimAsync(string leaseOwner, TimeSpan leaseDuration, int batchSize, bool includeBusinessQueries,
        CancellationToken cancellationToken) => ClaimCoreAsync(leaseOwner, leaseDuration, batchSize, null, includeBusinessQueries, cancellationToken);

    /// <summary>
    /// Claims only the requests for one action code, and always includes handler kind 0.
    /// </summary>
    public Task<IReadOnlyList<ClaimedAutoReplyRequest>> ClaimByActionAsync(string leaseOwner, TimeSpan leaseDuration, int batchSize, string actionCode,
        CancellationToken cancellationToken) => ClaimCoreAsync(leaseOwner, leaseDuration, batchSize, actionCode, true, cancellationToken);

    /// <summary>
    /// A text reply adds no payload row; its text is stored on the outbound message row itself.
    /// </summary>
    public Task<long> CompleteWithTextResponseAsync(ClaimedAutoReplyRequest request, string messageText, byte[] outgoingIdempotencyKey,
        CancellationToken cancellationToken) => CompleteAsync(request, messageText, outgoingIdempotencyKey, null, cancellationToken);

    /// <summary>
    /// The caption becomes the outbound message text. The rendered document is stored as an
    /// attachment row with DeliveryKind 0, keyed by the outbound id in the same transaction.
    /// </summary>
    public Task<long> CompleteWithDocumentResponseAsync(ClaimedAutoReplyRequest request, AutoReplyDocumentResponse response, byte[] outgoingIdempotencyKey,
        CancellationToken cancellationToken) =>
        CompleteAsync(request, response.Caption, outgoingIdempotencyKey, (connection, transaction, id) => StoreSql.ExecuteAsync(connection, transaction, dialect, """
INSERT dbo.OutboundAttachment(OutboundMessageId, DocumentTemplateVersionId, FileName, ContentType, RenderFormat, RenderedBytes, ContentHash, DeliveryKind)
VALUES(@Id, @Version, @File, @Type, @Format, @Bytes, @Hash, 0);
""", cancellationToken, ("Id", DbType.Int64, id), ("Version", DbType.Int64, response.DocumentTemplateVersionId), ("File", DbType.String, response.FileName),
            ("Type", DbType.String, response.ContentType), ("Format", DbType.Byte, response.RenderFormat), ("Bytes", DbType.Binary, response.Bytes),
            ("Hash", DbType.Binary, response.ContentHash)), cancellationToken);

    /// <summary>
    /// A template reply carries no message text. The prepared template is written by
    /// OutboundTemplateRequestWriter against the outbound id, on the same connection and
    /// transaction.
    /// </summary>
    public Task<long> CompleteWithTemplateResponseAsync(ClaimedAutoReplyRequest request, PreparedTemplateDelivery template, byte[] outgoingIdempotencyKey,
        CancellationToken cancellationToken) =>
        CompleteAsync(request, null, outgoingIdempotencyKey, (connection, transaction, id) =>
            OutboundTemplateRequestWriter.InsertAsync(connection, transaction, dialect, id, template, cancellationToken), cancellationToken);

    /// <summary>
    /// Only the current lease holder can fail a request, because the update matches the token; with
    /// a stale token no row changes and the count is not checked. CompletedUtc is set only when the
    /// next state is 5. The error is cut to 1000 characters, so a 1500-character message keeps its
    /// first 1000.
    /// </summary>
    public Task FailAsync(long autoReplyRequestId, Guid leaseToken, AutoReplyRequestState nextState, DateTime availableUtc, string error,
        CancellationToken cancellationToken) =>
        StoreSql.ExecuteAsync(connectionFactory, dialect, """
UPDATE dbo.AutoReplyRequest SET State = @State, AvailableUtc = @Available, LastError = @Error,
    CompletedUtc = CASE WHEN @State = 5 THEN SYSUTCDATETIME() ELSE NULL END, LeaseOwner = NULL, LeaseToken = NULL, LeaseExpiresUtc = NULL
WHERE AutoReplyRequestId = @Id AND LeaseToken = @Token;
""", cancellationToken, ("State", DbType.Byte, (byte)nextState), ("Available", DbType.DateTime2, availableUtc),
            ("Error", DbType.String, error.Length <= 1000 ? error : error[..1000]), ("Id", DbType.Int64, autoReplyRequestId), ("Token", DbType.Guid, leaseToken));

    /// <summary>
    /// Returns requests in states 1 and 2 whose lease has expired to state 4. They become available
    /// at once, and their lease is cleared so that a later claim can pick them up. Returns the
    /// number of rows reset.
    /// </summary>
    public Task<int> RecoverExpiredAsync(CancellationToken cancellationToken) =>
        StoreSql.ExecuteAsync(connectionFactory, dialect, """
UPDATE dbo.AutoReplyRequest SET State = 4, AvailableUtc = SYSUTCDATETIME(), LeaseOwner = NULL, LeaseToken = NULL, LeaseExpiresUtc = NULL
WHERE State IN (1, 2) AND LeaseExpiresUtc <= SYSUTCDATETIME();
""", cancellationToken);

    /// <summary>
    /// The lease is passed in whole seconds with any fraction dropped, so a 90.7-second lease
    /// becomes 90. Columns read with ! are treated as required, and nullable text columns default
    /// to empty strings.
    /// </summary>
    private async Task<IReadOnlyList<ClaimedAutoReplyRequest>> ClaimCoreAsync(string owner, TimeSpan lease, int batch, string? action, bool business,
        CancellationToken cancellationToken) =>
        await StoreSql.ListAsync(connectionFactory, dialect, Claim, r => new ClaimedAutoReplyRequest(r.Long("AutoReplyRequestId")!.Value,
            r.Long("IncomingMessageId")!.Value, r.Long("AutoReplyCommandId")!.Value, r.Str("ActionCode")!, (AutoReplyHandlerKind)r.Byte("HandlerKind")!.Value,
            r.Str("TextReply") ?? "", r.Long("NotificationAccountId"), r.Str("ParsedCommandToken") ?? "", r.Str("RawArgumentsText") ?? "",
            r.Int("AttemptCount")!.Value, r.Guid("LeaseToken")!.Value, (IncomingConversationType)r.Byte("ConversationType")!.Value,
            r.Str("SenderNormalizedPhone") ?? "", r.Str("GroupMemberNormalizedPhone") ?? "", r.Str("ProviderConversationId")!,
            r.Str("ProviderMessageId")!, r.Str("ReceiverDeviceAddress")!), cancellationToken,
            ("Batch", DbType.Int32, batch), ("Action", DbType.String, action), ("Business", DbType.Boolean, business),
            ("Owner", DbType.String, owner), ("Seconds", DbType.Int32, (int)lease.TotalSeconds)).ConfigureAwait(false);

    /// <summary>A group conversation is answered in the group, a private one to the sender's phone.</summary>
    internal static (RecipientType Type, string Address) Recipient(ClaimedAutoReplyRequest request) =>
        request.ConversationType == IncomingConversationType.Group
            ? (RecipientType.Group, request.ProviderConversationId)
            : (RecipientType.PrivatePhone, request.SenderNormalizedPhone);

    /// <summary>
    /// The steps inside the transaction run in a fixed order. The guards run first. Next, any
    /// outbound row with the key is looked up under UPDLOCK and HOLDLOCK, so a concurrent
    /// completion with the same key waits instead of inserting a second row. Then the row and its
    /// payload are written, and finally the request is closed.
    /// </summary>
    private async Task<long> CompleteAsync(ClaimedAutoReplyRequest request, string? text, byte[] key,
        Func<DbConnection, DbTransaction, long, Task>? addPayload, CancellationToken cancellationToken)
    {
        var (type, address) = Recipient(request);
        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);
        // Both guards receive this connection and transaction. If either throws, nothing below
        // runs and the transaction is never committed.
        await AccountWorkGuard.EnterAsync(connection, transaction, dialect, cancellationToken).ConfigureAwait(false);
        await AccountDeletionGuard.RequireAutoReplyAvailableAsync(connection, transaction, dialect, request.AutoReplyRequestId,
            request.NotificationAccountId, key, cancellationToken).ConfigureAwait(false);
        var existing = await StoreSql.ScalarAsync(connection, transaction, dialect,
            "SELECT OutboundMessageId FROM dbo.OutboundMessage WITH (UPDLOCK, HOLDLOCK) WHERE OutgoingIdempotencyKey = @Key;",
            cancellationToken, ("Key", DbType.Binary, key)).ConfigureAwait(false);
        // A new outbound row copies its account id and request id from the request row. It gets
        // SourceKind 3, routing operation AutoReply and State 0, is available now, and its new id
        // comes from SCOPE_IDENTITY. A replay with a known key reuses the stored id instead.
        var id = existing is null
            ? Convert.ToInt64(await StoreSql.ScalarAsync(connection, transaction, dialect, """
INSERT dbo.OutboundMessage(NotificationAccountId, AutoReplyRequestId, SourceKind, RecipientType, RecipientAddress, MessageText,
    ReplyToProviderMessageId, PreferredSenderDeviceAddress, RoutingOperationCode, State, OutgoingIdempotencyKey, AvailableUtc)
SELECT NotificationAccountId, AutoReplyRequestId, 3, @Type, @Address, @Text, @ReplyTo, @Sender, N'AutoReply', 0, @Key, SYSUTCDATETIME()
FROM dbo.AutoReplyRequest WHERE AutoReplyRequestId = @Request;
SELECT CAST(SCOPE_IDENTITY() AS bigint);
""", cancellationToken, ("Type", DbType.Byte, (byte)type), ("Address", DbType.String, address), ("Text", DbType.String, text),
                ("ReplyTo", DbType.String, request.ProviderMessageId), ("Sender", DbType.String, request.ReceiverDeviceAddress),
                ("Key", DbType.Binary, key), ("Request", DbType.Int64, request.AutoReplyRequestId)).ConfigureAwait(false), CultureInfo.InvariantCulture)
            : Convert.ToInt64(existing, CultureInfo.InvariantCulture);
        // The payload is written only for a newly inserted message, so a replay does not add a
        // second attachment or template.
        if (existing is null && addPayload is not null) await addPayload(connection, transaction, id).ConfigureAwait(false);
        // Closing the request to state 3 also requires the lease token to match.
        var closed = await StoreSql.ExecuteAsync(connection, transaction, dialect, """
UPDATE dbo.AutoReplyRequest SET State = 3, CompletedUtc = SYSUTCDATETIME(), LeaseOwner = NULL, LeaseToken = NULL, LeaseExpiresUtc = NULL
WHERE AutoReplyRequestId = @Request AND LeaseToken = @Token;
""", cancellationToken, ("Request", DbType.Int64, request.AutoReplyRequestId), ("Token", DbType.Guid, request.LeaseToken)).ConfigureAwait(false);
        // If the lease was lost, a fresh completion throws before commit, so no outbound message
        // remains for a request this worker no longer holds. On a replay the stored message
        // already exists, so its id is returned even when the close changes nothing.
        if (closed == 0 && existing is null) throw new InvalidOperationException("AUTO_REPLY_LEASE_LOST");
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return id;
    }
}
