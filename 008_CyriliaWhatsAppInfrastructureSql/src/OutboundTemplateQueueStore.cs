/*
 * Runs the SQL Server side of a leased workflow for template messages. A worker holding a claimed
 * message either rejects its preparation or freezes the request and starts submission, then
 * records the provider's submission result; the row is then claimed again and again for follow-up
 * polling until it ends. Each step taken for a claimed message checks the caller's lease token, an
 * unexpired lease and the expected Phase on dbo.OutboundTemplateRequest, so a stale worker gets
 * false instead of overwriting newer state. Completions clear the lease. RecoverExpiredAsync
 * releases leases that ran out, returning unsubmitted rows to State 0 and making submitted ones
 * due at once.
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
    /// Each method opens its own connection from connectionFactory and builds commands through
    /// TemplateSql.Command with commandDialect; nothing is kept between calls.
    /// </summary>
    private readonly ISqlConnectionFactory connectionFactory;private readonly ISqlCommandDialect commandDialect;
    public OutboundTemplateQueueStore(ISqlConnectionFactory factory,ISqlCommandDialect dialect){connectionFactory=factory;commandDialect=dialect;}
    /// <summary>
    /// Ends a claimed message that has not started submission by moving State 1 to 10 and clearing
    /// the lease. This happens only while Phase is 0, SubmitStartedUtc is null and the token
    /// matches a live lease. Phase stays 0, so the follow-up claim, which takes only Phases 1 and
    /// 2, never picks the row up.
    /// </summary>
    public async Task<bool> RejectPreparationAsync(ClaimedOutboundMessage message,string safeErrorCode,CancellationToken cancellationToken){
        using DbConnection connection=await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var transaction=connection.BeginTransaction(IsolationLevel.Serializable);
        // Entered inside the transaction before any row is read, as in every method here except
        // RenewFollowUpLeaseAsync.
        await AccountWorkGuard.EnterAsync(connection,transaction,commandDialect,cancellationToken).ConfigureAwait(false);
        using DbCommand command=TemplateSql.Command(connection,transaction,commandDialect,"""
UPDATE dbo.OutboundMessage WITH(UPDLOCK,HOLDLOCK) SET State=10,StateChangedUtc=SYSUTCDATETIME(),
  LeaseOwner=NULL,LeaseToken=NULL,LeaseExpiresUtc=NULL
  WHERE OutboundMessageId=@Id AND PayloadKind=1 AND State=1 AND LeaseToken=@Token AND LeaseExpiresUtc>SYSUTCDATETIME()
  AND EXISTS(SELECT 1 FROM dbo.OutboundTemplateRequest t WHERE t.OutboundMessageId=@Id AND t.Phase=0 AND t.SubmitStartedUtc IS NULL);
DECLARE @Changed int; SET @Changed=@@ROWCOUNT;
IF @Changed=1 UPDATE dbo.OutboundTemplateRequest SET SafeErrorCode=@Error WHERE OutboundMessageId=@Id;
SELECT @Changed;
""",("Id",DbType.Int64,message.OutboundMessageId),("Token",DbType.Guid,message.LeaseToken),("Error",DbType.String,TemplateDiagnosticCodes.Safe(safeErrorCode)));
        // @@ROWCOUNT is copied into @Changed right after the UPDATE, before later statements reset
        // it. So the scalar is 1 only when the state changed, and the error code is written only
        // in that case.
        bool result=Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))==1;transaction.Commit();return result;
    }
    /// <summary>
    /// Loads the prepared payload and recipient under lock and checks that the caller's frozen
    /// request reproduces them. It then stores the request JSON and session, sets Phase 1 and State
    /// 3, and opens a DeliveryAttempt. The JSON stored here is what ClaimFollowUpAsync and
    /// LockAsync later deserialize.
    /// </summary>
    public async Task<bool> StartSubmissionAsync(ClaimedOutboundMessage message,FrozenTemplateSendRequest request,CancellationToken cancellationToken){
        using DbConnection connection=await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var transaction=connection.BeginTransaction(IsolationLevel.Serializable);
        await AccountWorkGuard.EnterAsync(connection,transaction,commandDialect,cancellationToken).ConfigureAwait(false);
        PreparedTemplateDelivery prepared;Guid key;string phone;ProviderRecipientKind kind;string?reply;Guid? sessionId;
        using(DbCommand load=TemplateSql.Command(connection,transaction,commandDialect,"""
SELECT t.PreparedJson,t.RequestKey,m.RecipientAddress,m.RecipientType,m.ReplyToProviderMessageId,t.FrozenSessionId FROM dbo.OutboundMessage m WITH(UPDLOCK,HOLDLOCK)
JOIN dbo.OutboundTemplateRequest t ON t.OutboundMessageId=m.OutboundMessageId
WHERE m.OutboundMessageId=@Id AND m.PayloadKind=1 AND m.State=1 AND m.LeaseToken=@Token
  AND m.LeaseExpiresUtc>SYSUTCDATETIME() AND t.Phase=0 AND t.SubmitStartedUtc IS NULL;
""",("Id",DbType.Int64,message.OutboundMessageId),("Token",DbType.Guid,message.LeaseToken)))
        {
            using DbDataReader reader=await load.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // No row means the lease, state or phase no longer match; returning disposes the
            // uncommitted transaction, which rolls it back.
            if(!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))return false;
            // RecipientType 2 maps to a group chat and any other value to a private one. The check
            // below also refuses a SessionId that is not a GUID or is Guid.Empty, and compares
            // ChatId with the normalized stored address.
            prepared=JsonSerializer.Deserialize<PreparedTemplateDelivery>(reader.GetString(0))!;key=reader.GetGuid(1);phone=reader.GetString(2);kind=reader.GetByte(3)==2?ProviderRecipientKind.Group:ProviderRecipientKind.Private;reply=reader.IsDBNull(4)?null:reader.GetString(4);sessionId=reader.IsDBNull(5)?null:reader.GetGuid(5);
        }
        // A session already frozen on the row must equal the new one. The idempotency key is
        // "cyrilia:" plus RequestKey in "N" form, which is 32 hex digits with no hyphens.
        if(!Guid.TryParse(request.SessionId,out Guid frozenSession)||frozenSession==Guid.Empty||sessionId.HasValue&&sessionId.Value!=frozenSession||request.TemplateName!=prepared.TemplateName||request.TemplateRevision!=prepared.RevisionNumber||request.Output!=prepared.Output||request.VariablesJson!=prepared.VariablesJson||request.IdempotencyKey!="cyrilia:"+key.ToString("N")||request.ChatId!=ProviderChatAddress.Normalize(phone,kind)||request.ReplyTo!=reply)
            throw new ArgumentException("Frozen request does not match the queued template.");
        using DbCommand save=TemplateSql.Command(connection,transaction,commandDialect,"""
UPDATE dbo.OutboundTemplateRequest SET FrozenRequestJson=@Json,FrozenSessionId=@Session,SubmitStartedUtc=SYSUTCDATETIME(),Phase=1 WHERE OutboundMessageId=@Id;
UPDATE dbo.OutboundMessage SET State=3,StateChangedUtc=SYSUTCDATETIME() WHERE OutboundMessageId=@Id;
INSERT dbo.DeliveryAttempt(OutboundMessageId,AttemptNo,StartedUtc)
  SELECT OutboundMessageId,AttemptCount,SYSUTCDATETIME() FROM dbo.OutboundMessage WHERE OutboundMessageId=@Id;
""",("Json",DbType.String,JsonSerializer.Serialize(request)),("Session",DbType.Guid,frozenSession),("Id",DbType.Int64,message.OutboundMessageId));
        // A mismatch has already thrown ArgumentException, so nothing is saved. AttemptNo of the
        // new DeliveryAttempt copies the message's current AttemptCount, which this method leaves
        // unchanged.
        await save.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);transaction.Commit();return true;
    }
    /// <summary>
    /// Applies only to rows still in Phase Submitted under a live lease. The provider result then
    /// sets Phase: 2 if accepted, 3 if definitively rejected or refused with 401/403, otherwise 1.
    /// </summary>
    public async Task<bool> CompleteSubmissionAsync(ClaimedOutboundMessage message,TemplateSubmitResult result,CancellationToken cancellationToken){
        using DbConnection connection=await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var transaction=connection.BeginTransaction(IsolationLevel.Serializable);
        await AccountWorkGuard.EnterAsync(connection,transaction,commandDialect,cancellationToken).ConfigureAwait(false);
        // LockAsync returns null unless the token matches, the lease is live and Phase equals
        // Submitting; false then writes nothing.
        FrozenTemplateSendRequest? frozen=await LockAsync(connection,transaction,message.OutboundMessageId,message.LeaseToken,TemplateRequestPhase.Submitting,cancellationToken).ConfigureAwait(false);
        if(frozen is null)return false;
        // An Accepted kind counts only with a status, a non-empty RequestId and the frozen
        // TemplateRevision; anything else takes the retry or failure path.
        bool accepted=result.Kind==TemplateSubmitKind.Accepted&&result.Status is{} submitted&&submitted.RequestId!=Guid.Empty&&submitted.TemplateRevision==frozen.TemplateRevision;
        bool rejected=TemplatePollSchedule.IsDefinitiveRejection(result);
        TemplateStatusResult? status=accepted?result.Status:null;
        using DbCommand failureLoad=TemplateSql.Command(connection,transaction,commandDialect,
            "SELECT FailureCount FROM dbo.OutboundTemplateRequest WHERE OutboundMessageId=@Id;",
            ("Id",DbType.Int64,message.OutboundMessageId));
        int failures=Convert.ToInt32(await failureLoad.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
        // Acceptance passes 0 to the schedule, otherwise the stored FailureCount plus one. For
        // example, a row that has failed twice asks TemplatePollSchedule.Delay for 3, together
        // with the provider's RetryAfter.
        TimeSpan delay=TemplatePollSchedule.Delay(accepted?0:failures+1,result.RetryAfter);
        // A definitive rejection or a 401 or 403 ends the message: State 10 with Phase 3, which
        // the follow-up claim never takes again.
        bool failed=rejected||result.HttpStatusCode is 401 or 403;
        using DbCommand save=TemplateSql.Command(connection,transaction,commandDialect,"""
UPDATE dbo.OutboundTemplateRequest SET Phase=@Phase,RequestId=@Request,OutgoingMessageId=@Outgoing,
  PreparationStatus=@Preparation,DeliveryStatus=@Delivery,LastHttpStatus=@Http,SafeErrorCode=@Error,
  AcceptedUtc=CASE WHEN @Phase=2 THEN SYSUTCDATETIME() ELSE AcceptedUtc END,
  FailureCount=CASE WHEN @Phase=1 THEN FailureCount+1 ELSE 0 END,
  NextCheckUtc=DATEADD(second,@Delay,SYSUTCDATETIME()) WHERE OutboundMessageId=@Id;
UPDATE dbo.DeliveryAttempt SET CompletedUtc=SYSUTCDATETIME(),ResultClass=@Result,
  ProviderReferenceId=@Reference,ErrorCode=@Error WHERE OutboundMessageId=@Id AND CompletedUtc IS NULL;
UPDATE dbo.OutboundMessage SET StateChangedUtc=CASE WHEN State<>@State THEN SYSUTCDATETIME() ELSE StateChangedUtc END,
  State=@State,LeaseOwner=NULL,LeaseToken=NULL,LeaseExpiresUtc=NULL WHERE OutboundMessageId=@Id;
""",("Phase",DbType.Byte,(byte)(accepted?2:failed?3:1)),("Request",DbType.Guid,status?.RequestId),("Outgoing",DbType.Guid,status?.OutgoingMessageId),
("Preparation",DbType.String,TemplateDiagnosticCodes.Preparation(status?.PreparationStatus)),("Delivery",DbType.Int32,status?.DeliveryStatus),
("Http",DbType.Int32,result.HttpStatusCode),("Error",DbType.String,TemplateDiagnosticCodes.Safe(result.SafeErrorCode)),("Id",DbType.Int64,message.OutboundMessageId),
("Delay",DbType.Int32,(int)delay.TotalSeconds),("Result",DbType.Byte,accepted?(byte)8:rejected?(byte)2:(byte)7),
("Reference",DbType.String,status?.RequestId.ToString("D")),("State",DbType.Byte,(byte)(failed?10:9)));
        // State becomes 10 when failed and 9 otherwise, and StateChangedUtc moves only if State
        // differs. ResultClass is 8 when accepted, 2 for a definitive rejection and 7 otherwise.
        // The delay is truncated to whole seconds, so 2.9 s schedules the next check 2 s out.
        await save.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);transaction.Commit();return true;
    }
    public async Task<IReadOnlyList<ClaimedTemplateFollowUp>> ClaimFollowUpAsync(string owner,TimeSpan lease,int batch,CancellationToken cancellationToken){
        if(string.IsNullOrWhiteSpace(owner)||owner.Length>100||batch<1||batch>1000)throw new ArgumentException("Invalid template lease request.");
        // LeaseSeconds throws for a lease outside 1 to 3600 seconds before any connection opens,
        // as the owner and batch checks above do.
        int seconds=LeaseSeconds(lease);using DbConnection connection=await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Read committed, restated inside the batch, is needed because READPAST is not allowed
        // under serializable. READPAST lets concurrent claimers skip rows another claimer has
        // locked instead of waiting, while UPDLOCK,ROWLOCK keeps two claimers off the same row.
        using var transaction=connection.BeginTransaction(IsolationLevel.ReadCommitted);
        await AccountWorkGuard.EnterAsync(connection,transaction,commandDialect,cancellationToken).ConfigureAwait(false);
        using DbCommand command=TemplateSql.Command(connection,transaction,commandDialect,"""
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
""",("Batch",DbType.Int32,batch),("Owner",DbType.String,owner),("Seconds",DbType.Int32,seconds));
        var result=new List<ClaimedTemplateFollowUp>();using DbDataReader reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Expiry is marked UTC because it came from SYSUTCDATETIME but reads back with an
        // unspecified kind.
        while(await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            result.Add(new(reader.GetInt64(0),reader.GetGuid(1),DateTime.SpecifyKind(reader.GetDateTime(2),DateTimeKind.Utc),(TemplateRequestPhase)reader.GetByte(3),JsonSerializer.Deserialize<FrozenTemplateSendRequest>(reader.GetString(4))!,reader.IsDBNull(5)?null:reader.GetGuid(5),reader.GetInt32(6)));
        // The reader is closed before Commit because it still occupies the connection the
        // transaction runs on.
        reader.Close();transaction.Commit();return result;
    }
    /// <summary>
    /// Extends a follow-up lease with a single UPDATE and no transaction. It succeeds only if the
    /// token matches, the lease has not yet run out, State is 9 or 10 and the phase is still the
    /// one claimed. An expired lease cannot be renewed and must be claimed again.
    /// </summary>
    public async Task<bool> RenewFollowUpLeaseAsync(ClaimedTemplateFollowUp message,TimeSpan lease,CancellationToken cancellationToken){
        using DbConnection connection=await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        using DbCommand command=TemplateSql.Command(connection,null,commandDialect,"""
UPDATE dbo.OutboundMessage SET LeaseExpiresUtc=DATEADD(second,@Seconds,SYSUTCDATETIME())
WHERE OutboundMessageId=@Id AND PayloadKind=1 AND State IN(9,10) AND LeaseToken=@Token AND LeaseExpiresUtc>SYSUTCDATETIME()
  AND EXISTS(SELECT 1 FROM dbo.OutboundTemplateRequest t WHERE t.OutboundMessageId=@Id AND t.Phase=@Phase);
SELECT @@ROWCOUNT;
""",("Seconds",DbType.Int32,LeaseSeconds(lease)),("Id",DbType.Int64,message.OutboundMessageId),("Token",DbType.Guid,message.LeaseToken),("Phase",DbType.Byte,(byte)message.Phase));
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))==1;
    }
    /// <summary>
    /// Records one status poll for an accepted request. The row must lock in Accepted phase, the
    /// claim itself must say Accepted, and the stored RequestId must equal the claimed one; any
    /// mismatch returns false without writing.
    /// </summary>
    public async Task<bool> CompleteFollowUpAsync(ClaimedTemplateFollowUp message,TemplateStatusResult result,DateTime nextCheckUtc,CancellationToken cancellationToken){
        using DbConnection connection=await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var transaction=connection.BeginTransaction(IsolationLevel.Serializable);
        await AccountWorkGuard.EnterAsync(connection,transaction,commandDialect,cancellationToken).ConfigureAwait(false);
        FrozenTemplateSendRequest? frozen=await LockAsync(connection,transaction,message.OutboundMessageId,message.LeaseToken,TemplateRequestPhase.Accepted,cancellationToken).ConfigureAwait(false);
        if(frozen is null|| message.Phase != TemplateRequestPhase.Accepted)return false;
        // A NULL RequestId reads back as DBNull, which equals neither a Guid nor null, so such a
        // row also returns false.
        using(DbCommand requestLoad=TemplateSql.Command(connection,transaction,commandDialect,
            "SELECT RequestId FROM dbo.OutboundTemplateRequest WHERE OutboundMessageId=@Id;",
            ("Id",DbType.Int64,message.OutboundMessageId)))
        {if(!Equals(await requestLoad.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),message.RequestId))return false;}
        // Only a result for the same request and frozen revision may set OutgoingMessageId,
        // PreparationStatus and DeliveryStatus, and COALESCE keeps the stored values when these
        // are null. FailureCount instead follows result.Success.
        bool success=result.RequestId==message.RequestId&&result.TemplateRevision==frozen.TemplateRevision;
        TemplateDeliveryDisposition disposition=TemplatePollSchedule.Classify(result,message.RequestId??Guid.Empty,frozen.TemplateRevision);
        // Failed maps to 6 and Sent to 4; both end in Phase 3 and are not claimed again.
        // Waiting maps to 9 and everything else to 10, and both stay in Phase 2 until
        // nextCheckUtc.
        byte state=disposition switch{TemplateDeliveryDisposition.Failed=>6,TemplateDeliveryDisposition.Sent=>4,TemplateDeliveryDisposition.Waiting=>9,_=>10};
        // Terminal States 4 and 6 set Phase 3. SentUtc is stamped only for State 4, and
        // nextCheckUtc is stored as passed even for terminal rows.
        bool terminal=state is 4 or 6;
        using DbCommand save=TemplateSql.Command(connection,transaction,commandDialect,"""
UPDATE dbo.OutboundTemplateRequest SET Phase=@Phase,LastCheckedUtc=SYSUTCDATETIME(),NextCheckUtc=@Next,
  PollCount=PollCount+1,FailureCount=CASE WHEN @Success=1 THEN 0 ELSE FailureCount+1 END,
  OutgoingMessageId=COALESCE(@Outgoing,OutgoingMessageId),PreparationStatus=COALESCE(@Preparation,PreparationStatus),
  DeliveryStatus=COALESCE(@Delivery,DeliveryStatus),LastHttpStatus=@Http,SafeErrorCode=@Error WHERE OutboundMessageId=@Id;
UPDATE dbo.OutboundMessage SET StateChangedUtc=CASE WHEN State<>@State THEN SYSUTCDATETIME() ELSE StateChangedUtc END,
  State=@State,SentUtc=CASE WHEN @State=4 THEN SYSUTCDATETIME() ELSE SentUtc END,
  LeaseOwner=NULL,LeaseToken=NULL,LeaseExpiresUtc=NULL WHERE OutboundMessageId=@Id;
""",("Phase",DbType.Byte,(byte)(terminal?3:2)),("Next",DbType.DateTime2,nextCheckUtc),("Success",DbType.Boolean,result.Success),
("Outgoing",DbType.Guid,success?result.OutgoingMessageId:null),("Preparation",DbType.String,success?TemplateDiagnosticCodes.Preparation(result.PreparationStatus):null),
("Delivery",DbType.Int32,success?result.DeliveryStatus:null),("Http",DbType.Int32,result.HttpStatusCode),("Error",DbType.String,TemplateDiagnosticCodes.Safe(result.SafeErrorCode)),
("Id",DbType.Int64,message.OutboundMessageId),("State",DbType.Byte,state));
        await save.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);transaction.Commit();return true;
    }
    /// <summary>
    /// Releases every expired template lease across States 1, 3, 9 and 10 and returns how many rows
    /// it released. A row in State 1 or 3 drops to 9. If its submission never started, it then
    /// returns to State 0 with AvailableUtc now, so it can be claimed from the beginning.
    /// </summary>
    public async Task<int> RecoverExpiredAsync(CancellationToken cancellationToken){
        using DbConnection connection=await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var transaction=connection.BeginTransaction(IsolationLevel.ReadCommitted);
        await AccountWorkGuard.EnterAsync(connection,transaction,commandDialect,cancellationToken).ConfigureAwait(false);
        using DbCommand command=TemplateSql.Command(connection,transaction,commandDialect,"""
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
        // The released ids in @Expired drive the later statements: Phase 1 and 2 requests become
        // due at once, and open DeliveryAttempts close as ResultClass 7 with LEASE_EXPIRED. For
        // example, State 3 in Phase 1 becomes State 9 with NextCheckUtc now, ready for
        // ClaimFollowUpAsync. Leases cleared on completion have NULL expiry and never match.
        int result=Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));transaction.Commit();return result;
    }
    /// <summary>
    /// Locks the message and its request for the caller's serializable transaction. It returns the
    /// deserialized frozen request only when the token matches, the lease is live, State is 3, 9 or
    /// 10 and Phase equals phase. No row, or a NULL FrozenRequestJson, gives null.
    /// </summary>
    private async Task<FrozenTemplateSendRequest?> LockAsync(DbConnection connection,DbTransaction transaction,long id,Guid token,TemplateRequestPhase phase,CancellationToken cancellationToken){
        using DbCommand command=TemplateSql.Command(connection,transaction,commandDialect,"""
SELECT t.FrozenRequestJson FROM dbo.OutboundMessage m WITH(UPDLOCK,HOLDLOCK)
JOIN dbo.OutboundTemplateRequest t ON t.OutboundMessageId=m.OutboundMessageId
WHERE m.OutboundMessageId=@Id AND m.PayloadKind=1 AND m.State IN(3,9,10) AND m.LeaseToken=@Token
  AND m.LeaseExpiresUtc>SYSUTCDATETIME() AND t.Phase=@Phase;
""",("Id",DbType.Int64,id),("Token",DbType.Guid,token),("Phase",DbType.Byte,(byte)phase));
        object? value=await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);return value is null or DBNull?null:JsonSerializer.Deserialize<FrozenTemplateSendRequest>((string)value);
    }
    /// <summary>
    /// Accepts 1 to 3600 seconds inclusive and truncates fractions: 2 minutes gives 120 and 90.7 s
    /// gives 90, while 0.5 s or 2 hours throw ArgumentOutOfRangeException.
    /// </summary>
    private static int LeaseSeconds(TimeSpan lease){if(lease.TotalSeconds is<1 or>3600)throw new ArgumentOutOfRangeException(nameof(lease));return checked((int)lease.TotalSeconds);}
}
