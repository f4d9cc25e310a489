/*
 * Runs the send queue in dbo.OutboundMessage as leases. ClaimAsync hands each due row a fresh
 * LeaseToken and returns it with its route, template data and first attachment. The worker may
 * then call RenewLeaseAsync and SnapshotResolvedRouteAsync, calls StartAttemptAsync to open a
 * DeliveryAttempt row, and ends with CompleteAttemptAsync, which clears the lease. Once a
 * completion or RecoverExpiredLeasesAsync clears the token, writes carrying the old token match no
 * row. Only ClaimAsync uses an explicit transaction; the other calls each open their own
 * connection through StoreSql.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Domain.Messaging;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Lease queue over dbo.OutboundMessage. A claim takes ready Pending/RetryScheduled rows to Claimed
/// and counts the attempt (a file message waits for its attachment); every later write requires the
/// claim's live lease token.
/// </summary>
public sealed class OutboundQueueStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IOutboundQueueStore
{
    public async Task<IReadOnlyList<ClaimedOutboundMessage>> ClaimAsync(string leaseOwner, TimeSpan leaseDuration, int batchSize, CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken).ConfigureAwait(false);
        // Entered without the exclusive flag inside the claim transaction;
        // NotificationActivationStore passes exclusive: true.
        await AccountWorkGuard.EnterAsync(connection, transaction, dialect, cancellationToken).ConfigureAwait(false);
        // UPDLOCK with READPAST makes concurrent claimers skip rows locked by another transaction
        // instead of waiting. Due rows are taken oldest first by AvailableUtc, or CreatedUtc when
        // that is unset, then by id. A NULL ContentMode counts as 2 and never waits for an
        // attachment. AttemptCount goes from 0 to 1 on a first claim, and that new value is read
        // back. The OUTER APPLY takes only the lowest-id attachment, so each message gives one
        // row.
        var claimed = await StoreSql.ListAsync(connection, transaction, dialect, """
DECLARE @Now datetime2(3) = SYSUTCDATETIME();
DECLARE @Claimed TABLE(Id bigint);
WITH due AS (
    SELECT TOP (@Batch) * FROM dbo.OutboundMessage WITH (UPDLOCK, READPAST, ROWLOCK)
    WHERE State IN (0, 5) AND (AvailableUtc IS NULL OR AvailableUtc <= @Now)
        AND NOT (ISNULL(ContentMode, 2) IN (0, 1) AND NOT EXISTS (SELECT 1 FROM dbo.OutboundAttachment x
            WHERE x.OutboundMessageId = dbo.OutboundMessage.OutboundMessageId))
    ORDER BY ISNULL(AvailableUtc, CreatedUtc), OutboundMessageId
) UPDATE due SET State = 1, StateChangedUtc = @Now, AttemptCount = AttemptCount + 1, LeaseOwner = @Owner, LeaseToken = NEWID(),
    LeaseExpiresUtc = DATEADD(second, @Seconds, @Now)
OUTPUT inserted.OutboundMessageId INTO @Claimed;
SELECT m.OutboundMessageId, m.RecipientType, m.RecipientAddress, m.MessageText, m.PreferredSenderDeviceAddress, m.ReplyToProviderMessageId,
    m.LeaseToken, m.LeaseExpiresUtc, m.AttemptCount, m.RoutingOperationCode, m.RoutingBranchReference, m.ResolvedWhatsAppDeviceId,
    m.ResolvedSenderDeviceAddress, d.ProviderSessionId DeviceSessionId, m.PayloadKind, t.PreparedJson, t.RequestKey, t.FrozenSessionId,
    a.OutboundAttachmentId, a.FileName, a.ContentType, a.RenderFormat, a.RenderedBytes, a.DeliveryKind, a.MetadataText
FROM @Claimed c JOIN dbo.OutboundMessage m ON m.OutboundMessageId = c.Id
LEFT JOIN dbo.WhatsAppDevice d ON d.WhatsAppDeviceId = m.ResolvedWhatsAppDeviceId
LEFT JOIN dbo.OutboundTemplateRequest t ON t.OutboundMessageId = m.OutboundMessageId
OUTER APPLY (SELECT TOP (1) * FROM dbo.OutboundAttachment x WHERE x.OutboundMessageId = m.OutboundMessageId ORDER BY x.OutboundAttachmentId) a
ORDER BY m.OutboundMessageId;
""", Read, cancellationToken, ("Batch", DbType.Int32, batchSize), ("Owner", DbType.String, leaseOwner),
            ("Seconds", DbType.Int32, LeaseSeconds(leaseDuration))).ConfigureAwait(false);
        // The claim takes effect only on commit; if an exception leaves first, the transaction is
        // disposed uncommitted and rolled back.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return claimed;
    }

    /// <summary>
    /// Extends the lease from the database's current time, not from the old expiry. It does so only
    /// while the token matches, the lease is unexpired and the state is 1, 2 or 3. LeaseSeconds
    /// drops fractions, so 90.7 s gives 90, and 0.5 s throws.
    /// </summary>
    public async Task<bool> RenewLeaseAsync(ClaimedOutboundMessage message, TimeSpan leaseDuration, CancellationToken cancellationToken) =>
        await StoreSql.ExecuteAsync(connectionFactory, dialect, """
UPDATE dbo.OutboundMessage SET LeaseExpiresUtc = DATEADD(second, @Seconds, SYSUTCDATETIME())
WHERE OutboundMessageId = @Id AND LeaseToken = @Token AND LeaseExpiresUtc > SYSUTCDATETIME() AND State IN (1, 2, 3);
""", cancellationToken, ("Seconds", DbType.Int32, LeaseSeconds(leaseDuration)), ("Id", DbType.Int64, message.OutboundMessageId),
            ("Token", DbType.Guid, message.LeaseToken)).ConfigureAwait(false) == 1;

    public async Task<DeliveryAttemptHandle> StartAttemptAsync(ClaimedOutboundMessage message, CancellationToken cancellationToken)
    {
        // Sets state 3 under the same checks as RenewLeaseAsync. StateChangedUtc changes only when
        // entering 3, so a repeated start keeps it. If no row matches, the batch selects NULL, no
        // attempt row is written, and the next line throws OUTBOUND_LEASE_LOST. Otherwise it
        // returns the new DeliveryAttempt id, numbered with the message's AttemptNo.
        var id = await StoreSql.ScalarAsync(connectionFactory, dialect, """
UPDATE dbo.OutboundMessage SET State = 3, StateChangedUtc = CASE WHEN State <> 3 THEN SYSUTCDATETIME() ELSE StateChangedUtc END
WHERE OutboundMessageId = @Id AND LeaseToken = @Token AND LeaseExpiresUtc > SYSUTCDATETIME() AND State IN (1, 2, 3);
IF @@ROWCOUNT = 0 BEGIN SELECT CAST(NULL AS bigint); RETURN; END;
INSERT dbo.DeliveryAttempt(OutboundMessageId, AttemptNo, StartedUtc) OUTPUT inserted.DeliveryAttemptId
VALUES(@Id, @AttemptNo, SYSUTCDATETIME());
""", cancellationToken, ("Id", DbType.Int64, message.OutboundMessageId), ("Token", DbType.Guid, message.LeaseToken),
            ("AttemptNo", DbType.Int32, message.AttemptNo)).ConfigureAwait(false);
        return id is null ? throw new InvalidOperationException("OUTBOUND_LEASE_LOST") : new(Convert.ToInt64(id, CultureInfo.InvariantCulture), message.AttemptNo);
    }

    /// <summary>
    /// Stores the device and sender chosen for the message. It checks only the token and an
    /// unexpired lease, not the state.
    /// </summary>
    public async Task<bool> SnapshotResolvedRouteAsync(ClaimedOutboundMessage message, WhatsAppDeviceRouteResolution resolution, CancellationToken cancellationToken) =>
        await StoreSql.ExecuteAsync(connectionFactory, dialect, """
UPDATE dbo.OutboundMessage SET ResolvedWhatsAppDeviceId = @Device, ResolvedSenderDeviceAddress = @Sender
WHERE OutboundMessageId = @Id AND LeaseToken = @Token AND LeaseExpiresUtc > SYSUTCDATETIME();
""", cancellationToken, ("Device", DbType.Int64, resolution.WhatsAppDeviceId), ("Sender", DbType.String, resolution.SenderAddress),
            ("Id", DbType.Int64, message.OutboundMessageId), ("Token", DbType.Guid, message.LeaseToken)).ConfigureAwait(false) == 1;

    /// <summary>
    /// Matches on the token alone, without an expiry test, so an attempt can still complete after
    /// its lease time has passed as long as recovery hasn't cleared the token. SentUtc is stamped
    /// only for state 4, and AvailableUtc is replaced only for state 5. The open attempt with the
    /// message's AttemptNo is updated only when the message row matched.
    /// </summary>
    public Task CompleteAttemptAsync(ClaimedOutboundMessage message, ProviderSendResult providerResult, int durationMs, OutboundMessageState nextState,
        DateTime? nextAvailableUtc, CancellationToken cancellationToken) =>
        StoreSql.ExecuteAsync(connectionFactory, dialect, """
UPDATE dbo.OutboundMessage SET State = @State, StateChangedUtc = SYSUTCDATETIME(),
    SentUtc = CASE WHEN @State = 4 THEN SYSUTCDATETIME() ELSE SentUtc END,
    AvailableUtc = CASE WHEN @State = 5 THEN @Available ELSE AvailableUtc END,
    LeaseOwner = NULL, LeaseToken = NULL, LeaseExpiresUtc = NULL
WHERE OutboundMessageId = @Id AND LeaseToken = @Token;
IF @@ROWCOUNT = 1
    UPDATE dbo.DeliveryAttempt SET CompletedUtc = SYSUTCDATETIME(), ResultClass = @Result, ProviderReferenceId = @Reference,
        ErrorCode = @Error, ErrorText = @ErrorText, DurationMs = @Duration
    WHERE OutboundMessageId = @Id AND AttemptNo = @AttemptNo AND CompletedUtc IS NULL;
""", cancellationToken, ("State", DbType.Byte, (byte)nextState), ("Available", DbType.DateTime2, nextAvailableUtc),
            ("Id", DbType.Int64, message.OutboundMessageId), ("Token", DbType.Guid, message.LeaseToken),
            ("Result", DbType.Byte, (byte)providerResult.Classification), ("Reference", DbType.String, providerResult.ProviderReferenceId),
            ("Error", DbType.String, providerResult.ErrorCode), ("ErrorText", DbType.String, Truncate(providerResult.ErrorText, 1000)),
            ("Duration", DbType.Int32, durationMs), ("AttemptNo", DbType.Int32, message.AttemptNo));

    /// <summary>Standard messages whose lease ran out go back to RetryScheduled, ready now; template
    /// messages are recovered by the template queue.</summary>
    public async Task<int> RecoverExpiredLeasesAsync(CancellationToken cancellationToken) =>
        Convert.ToInt32(await StoreSql.ScalarAsync(connectionFactory, dialect, """
DECLARE @Expired TABLE(Id bigint);
UPDATE dbo.OutboundMessage SET State = 5, StateChangedUtc = SYSUTCDATETIME(), AvailableUtc = SYSUTCDATETIME(),
    LeaseOwner = NULL, LeaseToken = NULL, LeaseExpiresUtc = NULL
OUTPUT inserted.OutboundMessageId INTO @Expired
WHERE PayloadKind = 0 AND State IN (1, 2, 3) AND LeaseExpiresUtc <= SYSUTCDATETIME();
UPDATE a SET CompletedUtc = SYSUTCDATETIME(), ResultClass = 7, ErrorCode = N'LEASE_EXPIRED'
FROM dbo.DeliveryAttempt a JOIN @Expired e ON e.Id = a.OutboundMessageId WHERE a.CompletedUtc IS NULL;
SELECT COUNT(*) FROM @Expired;
""", cancellationToken).ConfigureAwait(false), CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds an attachment only when OutboundAttachmentId is non-null. A NULL RoutingOperationCode
    /// reads as "Manual", and the session GUID is written in the hyphenated D form. PreparedJson is
    /// deserialized only for template payloads that have it.
    /// </summary>
    private static ClaimedOutboundMessage Read(DbDataReader r)
    {
        var kind = (OutboundPayloadKind)r.Byte("PayloadKind")!.Value;
        var prepared = r.Str("PreparedJson");
        return new(r.Long("OutboundMessageId")!.Value, (RecipientType)r.Byte("RecipientType")!.Value, r.Str("RecipientAddress")!,
            r.Str("MessageText"), r.Str("PreferredSenderDeviceAddress"), r.Str("ReplyToProviderMessageId"), r.Guid("LeaseToken")!.Value,
            r.Utc("LeaseExpiresUtc")!.Value, r.Int("AttemptCount")!.Value,
            r.Long("OutboundAttachmentId") is { } attachmentId
                ? new(attachmentId, r.Str("FileName")!, r.Str("ContentType")!, r.Byte("RenderFormat")!.Value, r.Bytes("RenderedBytes")!,
                    r.Byte("DeliveryKind")!.Value, r.Str("MetadataText"))
                : null,
            r.Str("RoutingOperationCode") ?? "Manual", r.Str("RoutingBranchReference"), r.Long("ResolvedWhatsAppDeviceId"),
            r.Str("ResolvedSenderDeviceAddress"), r.Guid("DeviceSessionId")?.ToString("D"), kind,
            kind == OutboundPayloadKind.Template && prepared is not null ? JsonSerializer.Deserialize<PreparedTemplateDelivery>(prepared) : null,
            r.Guid("RequestKey"), r.Guid("FrozenSessionId")?.ToString("D"));
    }

    /// <summary>
    /// A 1500-character error text keeps its first 1000 characters; null is returned as null.
    /// </summary>
    private static string? Truncate(string? text, int length) => text is null || text.Length <= length ? text : text[..length];

    /// <summary>Allowed range is 1 to 3600 seconds, fractions dropped.</summary>
    private static int LeaseSeconds(TimeSpan lease) =>
        lease.TotalSeconds is < 1 or > 3600 ? throw new ArgumentOutOfRangeException(nameof(lease)) : (int)lease.TotalSeconds;
}
