/*
 * Tracks outbound template messages (rows with PayloadKind=1) in SQL Server through leased
 * processing steps. A worker holding a lease either rejects the message before submission or
 * freezes the provider request and marks it as submitting. It then records the submit outcome.
 * After that, follow-up polls are claimed in batches, have their leases renewed, and are
 * completed. The steps share OutboundMessage.State, the lease columns and
 * OutboundTemplateRequest.Phase, and each guarded write checks the lease token and an unexpired
 * lease, so a worker whose lease has lapsed gets false or an empty read instead of changing the
 * row. RecoverExpiredAsync releases rows whose lease has run out.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Provider.Abstractions;
namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;
public sealed class OutboundTemplateQueueStore : IOutboundTemplateQueueStore
{
    /// <summary>
    /// Each public method opens its own connection from the factory, and every command goes through
    /// TemplateSql.Command with the dialect.
    /// </summary>
    private readonly ISqlConnectionFactory _factory; private readonly ISqlCommandDialect _dialect;
    public OutboundTemplateQueueStore(ISqlConnectionFactory factory, ISqlCommandDialect dialect) { _factory = factory; _dialect = dialect; }
    /// <summary>
    /// Moves a leased message to state 10 and clears its lease, but only while it is in state 1
    /// with an unexpired matching token and its template request is in phase 0 and has not started
    /// submitting. Returns true only when exactly one row changed.
    /// </summary>
    public async Task<bool> RejectPreparationAsync(ClaimedOutboundMessage message, string safeErrorCode, CancellationToken ct)
    {
        using var c = (DbConnection)await _factory.OpenAsync(ct).ConfigureAwait(false);
        using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        // @@ROWCOUNT is copied into @Changed right after the guarded UPDATE, because any later
        // statement would reset it. The error code is written only when that UPDATE hit a row.
        using var cmd = TemplateSql.Command(c, tx, _dialect, """
UPDATE dbo.OutboundMessage WITH(UPDLOCK,HOLDLOCK) SET State=10,StateChangedUtc=SYSUTCDATETIME(),
  LeaseOwner=NULL,LeaseToken=NULL,LeaseExpiresUtc=NULL
  WHERE OutboundMessageId=@Id AND PayloadKind=1 AND State=1 AND LeaseToken=@Token AND LeaseExpiresUtc>SYSUTCDATETIME()
  AND EXISTS(SELECT 1 FROM dbo.OutboundTemplateRequest t WHERE t.OutboundMessageId=@Id AND t.Phase=0 AND t.SubmitStartedUtc IS NULL);
DECLARE @Changed int; SET @Changed=@@ROWCOUNT;
IF @Changed=1 UPDATE dbo.OutboundTemplateRequest SET SafeErrorCode=@Error WHERE OutboundMessageId=@Id;
SELECT @Changed;
""", ("Id", DbType.Int64, message.OutboundMessageId), ("Token", DbType.Guid, message.LeaseToken),
("Error", DbType.String, TemplateDiagnosticCodes.Safe(safeErrorCode)));
        // The commit also runs when nothing matched. In that case the transaction holds no changes
        // and false is returned.
        var changed = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false)) == 1;
        tx.Commit(); return changed;
    }
    /// <summary>
    /// Checks the caller's frozen request against the queued template under a serializable
    /// transaction and an UPDLOCK/HOLDLOCK read. Then, in the same transaction, it stores that
    /// request, moves the request to phase 1 and the message to state 3, and opens a delivery
    /// attempt.
    /// </summary>
    public async Task<bool> StartSubmissionAsync(ClaimedOutboundMessage message, FrozenTemplateSendRequest request, CancellationToken ct)
    {
        using var c = (DbConnection)await _factory.OpenAsync(ct).ConfigureAwait(false);
        using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        PreparedTemplateDelivery prepared; Guid requestKey = default; string to = default!;
        ProviderRecipientKind recipientKind = default; string? reply = null; Guid? sessionId = null;
        using (var cmd = TemplateSql.Command(c, tx, _dialect, """
SELECT t.PreparedJson,t.RequestKey,m.RecipientAddress,m.RecipientType,m.ReplyToProviderMessageId,t.FrozenSessionId FROM dbo.OutboundMessage m WITH(UPDLOCK,HOLDLOCK)
JOIN dbo.OutboundTemplateRequest t ON t.OutboundMessageId=m.OutboundMessageId
WHERE m.OutboundMessageId=@Id AND m.PayloadKind=1 AND m.State=1 AND m.LeaseToken=@Token
  AND m.LeaseExpiresUtc>SYSUTCDATETIME() AND t.Phase=0 AND t.SubmitStartedUtc IS NULL;
""", ("Id", DbType.Int64, message.OutboundMessageId), ("Token", DbType.Guid, message.LeaseToken)))
        using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
        {
            // No matching row means the lease was lost, the state moved on, or submission already
            // started. Returning here disposes the transaction without commit.
            if (!await r.ReadAsync(ct).ConfigureAwait(false)) return false;
            prepared = JsonSerializer.Deserialize<PreparedTemplateDelivery>(r.GetString(0))!;
            requestKey = r.GetGuid(1); to = r.GetString(2);
            // Only RecipientType 2 maps to Group. Every other byte value is treated as Individual.
            recipientKind = r.GetByte(3) == 2 ? ProviderRecipientKind.Group : ProviderRecipientKind.Individual;
            reply = r.IsDBNull(4) ? null : r.GetString(4); sessionId = r.IsDBNull(5) ? null : r.GetGuid(5);
        }
        // Every frozen field is checked against the queued row before anything is stored. The
        // session must be a non-empty GUID, and once a session is frozen a retry must reuse it.
        // The idempotency key must be "cyrilia:" plus the request key in 32-digit N form. A
        // mismatch throws, and the transaction is disposed without commit, so nothing is written.
        if (!Guid.TryParse(request.SessionId, out var session) || session == Guid.Empty ||
            sessionId is not null && sessionId != session ||
            request.TemplateName != prepared.TemplateName || request.TemplateRevision != prepared.RevisionNumber ||
            request.Output != prepared.Output || request.VariablesJson != prepared.VariablesJson ||
            request.IdempotencyKey != $"cyrilia:{requestKey:N}" ||
            request.ChatId != ProviderChatAddress.Normalize(to, recipientKind) || request.ReplyTo != reply)
            throw new ArgumentException("Frozen request does not match the queued template.");
        // The three statements run as one batch in the open transaction, so they commit together.
        // The attempt number copies the message's current AttemptCount and does not increment it.
        using (var save = TemplateSql.Command(c, tx, _dialect, """
UPDATE dbo.OutboundTemplateRequest SET FrozenRequestJson=@Json,FrozenSessionId=@Session,SubmitStartedUtc=SYSUTCDATETIME(),Phase=1 WHERE OutboundMessageId=@Id;
UPDATE dbo.OutboundMessage SET State=3,StateChangedUtc=SYSUTCDATETIME() WHERE OutboundMessageId=@Id;
INSERT dbo.DeliveryAttempt(OutboundMessageId,AttemptNo,StartedUtc)
  SELECT OutboundMessageId,AttemptCount,SYSUTCDATETIME() FROM dbo.OutboundMessage WHERE OutboundMessageId=@Id;
""", ("Json", DbType.String, JsonSerializer.Serialize(request)), ("Session", DbType.Guid, session), ("Id", DbType.Int64, message.OutboundMessageId)))
        {
            await save.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            tx.Commit(); return true;
        }
    }
    /// <summary>
    /// Records the provider's answer to the first submit. LockAsync must find the row still leased
    /// to this token and in the Starting phase, or false is returned and nothing is written.
    /// </summary>
    public async Task<bool> CompleteSubmissionAsync(ClaimedOutboundMessage message, TemplateSubmitResult result, CancellationToken ct)
    {
        using var c = (DbConnection)await _factory.OpenAsync(ct).ConfigureAwait(false);
        using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        var frozen = await LockAsync(c, tx, message.OutboundMessageId, message.LeaseToken, TemplateRequestPhase.Starting, ct).ConfigureAwait(false);
        if (frozen is null) return false;
        var success = result.Kind == TemplateSubmitKind.Accepted &&
            result.Status is { RequestId: var id, TemplateRevision: var revision } && id != Guid.Empty && revision == frozen.TemplateRevision;
        var rejected = TemplatePollSchedule.IsDefinitiveRejection(result);
        var submitted = success ? result.Status : null;
        using var failures = TemplateSql.Command(c, tx, _dialect,
            "SELECT FailureCount FROM dbo.OutboundTemplateRequest WHERE OutboundMessageId=@Id;", ("Id", DbType.Int64, message.OutboundMessageId));
        var priorFailures = Convert.ToInt32(await failures.ExecuteScalarAsync(ct).ConfigureAwait(false));
        // On success the schedule gets 0 failures. Otherwise it gets the stored count plus one:
        // for example, a FailureCount of 2 asks Delay for attempt 3, together with any RetryAfter
        // hint.
        var delay = TemplatePollSchedule.Delay(success ? 0 : priorFailures + 1, result.RetryAfter);
        // A definitive rejection or an HTTP 401 or 403 ends the request. Other failures stay in
        // the Starting phase and are retried by follow-up polling.
        var terminal = rejected || result.HttpStatusCode is 401 or 403;
        // FailureCount grows only when the phase written is 1, and any other phase resets it to 0.
        // ResultClass is 8 for success, 2 for a definitive rejection and 7 otherwise. The message
        // lands in state 10 when terminal and 9 otherwise, and its lease is released in every
        // case.
        using var cmd = TemplateSql.Command(c, tx, _dialect, """
UPDATE dbo.OutboundTemplateRequest SET Phase=@Phase,RequestId=@Request,OutgoingMessageId=@Outgoing,
  PreparationStatus=@Preparation,DeliveryStatus=@Delivery,LastHttpStatus=@Http,SafeErrorCode=@Error,
  AcceptedUtc=CASE WHEN @Phase=2 THEN SYSUTCDATETIME() ELSE AcceptedUtc END,
  FailureCount=CASE WHEN @Phase=1 THEN FailureCount+1 ELSE 0 END,
  NextCheckUtc=DATEADD(second,@Delay,SYSUTCDATETIME()) WHERE OutboundMessageId=@Id;
UPDATE dbo.DeliveryAttempt SET CompletedUtc=SYSUTCDATETIME(),ResultClass=@Result,
  ProviderReferenceId=@Reference,ErrorCode=@Error WHERE OutboundMessageId=@Id AND CompletedUtc IS NULL;
UPDATE dbo.OutboundMessage SET StateChangedUtc=CASE WHEN State<>@State THEN SYSUTCDATETIME() ELSE StateChangedUtc END,
  State=@State,LeaseOwner=NULL,LeaseToken=NULL,LeaseExpiresUtc=NULL WHERE OutboundMessageId=@Id;
""", ("Phase", DbType.Byte, (byte)(success ? TemplateRequestPhase.Accepted : terminal ? TemplateRequestPhase.Completed : TemplateRequestPhase.Starting)),
("Request", DbType.Guid, submitted?.RequestId), ("Outgoing", DbType.Guid, submitted?.OutgoingMessageId),
("Preparation", DbType.String, TemplateDiagnosticCodes.Preparation(submitted?.PreparationStatus)), ("Delivery", DbType.Int32, submitted?.DeliveryStatus),
("Http", DbType.Int32, result.HttpStatusCode), ("Error", DbType.String, TemplateDiagnosticCodes.Safe(result.SafeErrorCode)),
("Id", DbType.Int64, message.OutboundMessageId), ("Delay", DbType.Int32, (int)delay.TotalSeconds),
("Result", DbType.Byte, success ? (byte)8 : rejected ? (byte)2 : (byte)7), ("Reference", DbType.String, submitted?.RequestId.ToString("D")),
("State", DbType.Byte, terminal ? (byte)10 : (byte)9));
        // All three updates commit together. A failure before the commit rolls them back on
        // dispose.
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false); tx.Commit(); return true;
    }
    /// <summary>
    /// Leases up to batch follow-up rows whose next check is due. The owner must be 1–100
    /// non-whitespace characters, the batch must be 1–1000, and LeaseSeconds limits the lease to
    /// 1–3600 seconds.
    /// </summary>
    public async Task<IReadOnlyList<ClaimedTemplateFollowUp>> ClaimFollowUpAsync(string owner, TimeSpan lease, int batch, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(owner) || owner.Length > 100 || batch is < 1 or > 1000) throw new ArgumentException("Invalid template lease request.");
        var seconds = LeaseSeconds(lease);
        using var c = (DbConnection)await _factory.OpenAsync(ct).ConfigureAwait(false);
        // No client transaction is used. READPAST skips rows another claimer holds locked, so
        // concurrent workers take disjoint rows, and the earliest NextCheckUtc is claimed first.
        // Each claimed row gets a fresh NEWID token, captured through OUTPUT so the final SELECT
        // returns exactly the rows this call leased.
        using var cmd = TemplateSql.Command(c, null, _dialect, """
SET TRANSACTION ISOLATION LEVEL READ COMMITTED;
DECLARE @Now datetime2(3); SET @Now=SYSUTCDATETIME();
DECLARE @Claimed TABLE(Id bigint,Token uniqueidentifier,Expiry datetime2(3));
;WITH due AS (
    SELECT TOP (@Batch) m.* FROM dbo.OutboundMessage m WITH(UPDLOCK,READPAST,ROWLOCK)
    JOIN dbo.OutboundTemplateRequest t ON t.OutboundMessageId=m.OutboundMessageId
    WHERE m.PayloadKind=1 AND m.State IN(9,10) AND (m.LeaseExpiresUtc IS NULL OR m.LeaseExpiresUtc<=@Now)
    AND t.Phase IN(1,2) AND t.NextCheckUtc<=@Now
    ORDER BY t.NextCheckUtc,m.OutboundMessageId
) UPDATE due SET LeaseOwner=@Owner,LeaseToken=NEWID(),LeaseExpiresUtc=DATEADD(second,@Seconds,@Now)
  OUTPUT inserted.OutboundMessageId,inserted.LeaseToken,inserted.LeaseExpiresUtc INTO @Claimed;
SELECT c.Id,c.Token,c.Expiry,t.Phase,t.FrozenRequestJson,t.RequestId,t.FailureCount
FROM @Claimed c JOIN dbo.OutboundTemplateRequest t ON t.OutboundMessageId=c.Id;
""", ("Batch", DbType.Int32, batch), ("Owner", DbType.String, owner), ("Seconds", DbType.Int32, seconds));
        var result = new List<ClaimedTemplateFollowUp>();
        using (var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
            while (await r.ReadAsync(ct).ConfigureAwait(false))
                result.Add(new(r.GetInt64(0), r.GetGuid(1), DateTime.SpecifyKind(r.GetDateTime(2), DateTimeKind.Utc), (TemplateRequestPhase)r.GetByte(3),
                    JsonSerializer.Deserialize<FrozenTemplateSendRequest>(r.GetString(4))!, r.IsDBNull(5) ? null : r.GetGuid(5), r.GetInt32(6)));
        return result;
    }
    /// <summary>
    /// Extends the lease to the given length counted from now, not from the old expiry. It only
    /// does so while the token matches, the lease has not lapsed, the state is 9 or 10, and the
    /// phase is still the one seen at claim time. It returns true only when exactly one row was
    /// updated.
    /// </summary>
    public async Task<bool> RenewFollowUpLeaseAsync(ClaimedTemplateFollowUp message, TimeSpan lease, CancellationToken ct)
    {
        using var c = (DbConnection)await _factory.OpenAsync(ct).ConfigureAwait(false);
        using var cmd = TemplateSql.Command(c, null, _dialect, """
UPDATE dbo.OutboundMessage SET LeaseExpiresUtc=DATEADD(second,@Seconds,SYSUTCDATETIME())
WHERE OutboundMessageId=@Id AND PayloadKind=1 AND State IN(9,10) AND LeaseToken=@Token AND LeaseExpiresUtc>SYSUTCDATETIME()
  AND EXISTS(SELECT 1 FROM dbo.OutboundTemplateRequest t WHERE t.OutboundMessageId=@Id AND t.Phase=@Phase);
SELECT @@ROWCOUNT;
""", ("Seconds", DbType.Int32, LeaseSeconds(lease)), ("Id", DbType.Int64, message.OutboundMessageId), ("Token", DbType.Guid, message.LeaseToken),
("Phase", DbType.Byte, (byte)message.Phase));
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false)) == 1;
    }
    /// <summary>
    /// Applies one status poll to a request that was accepted earlier. Both the stored row and the
    /// claimed message must be in the Accepted phase, and the stored RequestId must still equal the
    /// one in the claim.
    /// </summary>
    public async Task<bool> CompleteFollowUpAsync(ClaimedTemplateFollowUp message, TemplateStatusResult result, DateTime nextCheckUtc, CancellationToken ct)
    {
        using var c = (DbConnection)await _factory.OpenAsync(ct).ConfigureAwait(false);
        using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        var frozen = await LockAsync(c, tx, message.OutboundMessageId, message.LeaseToken, TemplateRequestPhase.Accepted, ct).ConfigureAwait(false);
        if (frozen is null || message.Phase != TemplateRequestPhase.Accepted) return false;
        using (var reference = TemplateSql.Command(c, tx, _dialect, "SELECT RequestId FROM dbo.OutboundTemplateRequest WHERE OutboundMessageId=@Id;", ("Id", DbType.Int64, message.OutboundMessageId)))
            if (!Equals(await reference.ExecuteScalarAsync(ct).ConfigureAwait(false), message.RequestId)) return false;
        // Only a poll result for the same request id and frozen revision may overwrite the
        // outgoing id, preparation status and delivery status. Otherwise nulls are passed, and the
        // COALESCE keeps the stored values.
        var accepted = result.RequestId == message.RequestId && result.TemplateRevision == frozen.TemplateRevision;
        var disposition = TemplatePollSchedule.Classify(result, message.RequestId ?? Guid.Empty, frozen.TemplateRevision);
        // Failed maps to state 6, Delivered to 4 and Pending to 9. Anything else maps to 10. Only
        // 4 and 6 close the request, by moving it to the Completed phase.
        var state = disposition switch
        {
            TemplateDeliveryDisposition.Failed => (byte)6, TemplateDeliveryDisposition.Delivered => (byte)4,
            TemplateDeliveryDisposition.Pending => (byte)9, _ => (byte)10
        };
        var completed = state is 4 or 6;
        // PollCount rises on every call, and FailureCount resets when the result reports success.
        // SentUtc is stamped only on the move to state 4, and the next check time comes from the
        // caller.
        using var cmd = TemplateSql.Command(c, tx, _dialect, """
UPDATE dbo.OutboundTemplateRequest SET Phase=@Phase,LastCheckedUtc=SYSUTCDATETIME(),NextCheckUtc=@Next,
  PollCount=PollCount+1,FailureCount=CASE WHEN @Success=1 THEN 0 ELSE FailureCount+1 END,
  OutgoingMessageId=COALESCE(@Outgoing,OutgoingMessageId),PreparationStatus=COALESCE(@Preparation,PreparationStatus),
  DeliveryStatus=COALESCE(@Delivery,DeliveryStatus),LastHttpStatus=@Http,SafeErrorCode=@Error WHERE OutboundMessageId=@Id;
UPDATE dbo.OutboundMessage SET StateChangedUtc=CASE WHEN State<>@State THEN SYSUTCDATETIME() ELSE StateChangedUtc END,
  State=@State,SentUtc=CASE WHEN @State=4 THEN SYSUTCDATETIME() ELSE SentUtc END,
  LeaseOwner=NULL,LeaseToken=NULL,LeaseExpiresUtc=NULL WHERE OutboundMessageId=@Id;
""", ("Phase", DbType.Byte, (byte)(completed ? TemplateRequestPhase.Completed : TemplateRequestPhase.Accepted)),
("Next", DbType.DateTime2, nextCheckUtc), ("Success", DbType.Boolean, result.Success),
("Outgoing", DbType.Guid, accepted ? result.OutgoingMessageId : (Guid?)null),
("Preparation", DbType.String, accepted ? TemplateDiagnosticCodes.Preparation(result.PreparationStatus) : (string?)null),
("Delivery", DbType.Int32, accepted ? result.DeliveryStatus : (int?)null), ("Http", DbType.Int32, result.HttpStatusCode),
("Error", DbType.String, TemplateDiagnosticCodes.Safe(result.SafeErrorCode)), ("Id", DbType.Int64, message.OutboundMessageId), ("State", DbType.Byte, state));
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false); tx.Commit(); return true;
    }
    /// <summary>
    /// Releases every template message whose lease has lapsed and returns how many were released.
    /// Rows with a NULL lease do not match, because the comparison with NULL is never true.
    /// </summary>
    public async Task<int> RecoverExpiredAsync(CancellationToken ct)
    {
        using var c = (DbConnection)await _factory.OpenAsync(ct).ConfigureAwait(false);
        using var tx = c.BeginTransaction(IsolationLevel.ReadCommitted);
        // States 1 and 3 fall back to 9, and states 9 and 10 keep their state. Rows that never
        // started submitting then go back to state 0 and become available now. For example, an
        // expired state-1 row moves from 1 to 9 to 0 within this one batch. Phase 1 and 2 requests
        // become due immediately, and open delivery attempts are closed with ResultClass 7.
        using var cmd = TemplateSql.Command(c, tx, _dialect, """
DECLARE @Expired TABLE(Id bigint);
UPDATE dbo.OutboundMessage WITH(UPDLOCK,ROWLOCK) SET
  State=CASE WHEN State IN(1,3) THEN 9 ELSE State END,
  StateChangedUtc=CASE WHEN State IN(1,3) THEN SYSUTCDATETIME() ELSE StateChangedUtc END,
  LeaseOwner=NULL,LeaseToken=NULL,LeaseExpiresUtc=NULL
  OUTPUT inserted.OutboundMessageId INTO @Expired
  WHERE PayloadKind=1 AND State IN(1,3,9,10) AND LeaseExpiresUtc<=SYSUTCDATETIME();
UPDATE m SET State=0,AvailableUtc=SYSUTCDATETIME() FROM dbo.OutboundMessage m JOIN @Expired e ON e.Id=m.OutboundMessageId
  JOIN dbo.OutboundTemplateRequest t ON t.OutboundMessageId=m.OutboundMessageId WHERE t.SubmitStartedUtc IS NULL;
UPDATE t SET NextCheckUtc=SYSUTCDATETIME() FROM dbo.OutboundTemplateRequest t JOIN @Expired e ON e.Id=t.OutboundMessageId WHERE t.Phase IN(1,2);
UPDATE a SET CompletedUtc=SYSUTCDATETIME(),ResultClass=7,ErrorCode=N'LEASE_EXPIRED'
  FROM dbo.DeliveryAttempt a JOIN @Expired e ON e.Id=a.OutboundMessageId WHERE a.CompletedUtc IS NULL;
SELECT COUNT(*) FROM @Expired;
""");
        var count = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
        tx.Commit(); return count;
    }
    /// <summary>
    /// Locks the message row until the caller's transaction ends and returns its frozen request.
    /// This only happens while the row is in state 3, 9 or 10, the token matches, the lease is
    /// unexpired and the request is in the given phase. A missing row or a NULL JSON value gives
    /// null, because DBNull is not a string.
    /// </summary>
    private async Task<FrozenTemplateSendRequest?> LockAsync(DbConnection c, DbTransaction tx, long id, Guid token, TemplateRequestPhase phase, CancellationToken ct)
    {
        using var cmd = TemplateSql.Command(c, tx, _dialect, """
SELECT t.FrozenRequestJson FROM dbo.OutboundMessage m WITH(UPDLOCK,HOLDLOCK)
JOIN dbo.OutboundTemplateRequest t ON t.OutboundMessageId=m.OutboundMessageId
WHERE m.OutboundMessageId=@Id AND m.PayloadKind=1 AND m.State IN(3,9,10) AND m.LeaseToken=@Token
  AND m.LeaseExpiresUtc>SYSUTCDATETIME() AND t.Phase=@Phase;
""", ("Id", DbType.Int64, id), ("Token", DbType.Guid, token), ("Phase", DbType.Byte, (byte)phase));
        return await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) is not string json ? null : JsonSerializer.Deserialize<FrozenTemplateSendRequest>(json);
    }
    /// <summary>
    /// Accepts 1 to 3600 seconds and truncates fractions, so 90.7 seconds becomes 90. Any other
    /// value throws ArgumentOutOfRangeException.
    /// </summary>
    private static int LeaseSeconds(TimeSpan lease)
        => lease.TotalSeconds is >= 1 and <= 3600 ? checked((int)lease.TotalSeconds) : throw new ArgumentOutOfRangeException(nameof(lease));
}
