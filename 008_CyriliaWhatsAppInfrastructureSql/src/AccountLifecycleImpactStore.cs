/*
 * Reads the pending work tied to a notification account and reports it as a summary, a page of
 * items or a SHA-256 fingerprint. That work is outbound messages, daily entry generation work,
 * auto-reply requests and scheduled job executions. One shared common table expression, Impact,
 * gathers this work with per-row flags, and each reader appends its own final SELECT to it.
 * ReadAsync and ReadPageAsync open their own connection and serializable transaction and enter
 * AccountWorkGuard before reading. ReadItemsAsync and FingerprintAsync instead use the caller's
 * connection and transaction, so several reads can share one transaction. Summarize turns an item
 * list into counts without touching the database.
 */
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;
public sealed class AccountLifecycleImpactStore:IAccountLifecycleReviewStore{private ISqlConnectionFactory connectionFactory;private ISqlCommandDialect commandDialect;private const string ImpactSql=@";WITH Impact AS (
    SELECT 0 AS Kind, m.OutboundMessageId AS Id, CONVERT(int, m.State) AS State,
        CASE WHEN ((m.PayloadKind = 0 AND m.State IN (0, 2, 5))
            OR (m.PayloadKind = 1 AND m.State IN (0, 1, 5, 10) AND t.SubmitStartedUtc IS NULL AND t.OutboundMessageId IS NOT NULL))
            AND (m.LeaseExpiresUtc IS NULL OR m.LeaseExpiresUtc <= SYSUTCDATETIME()) THEN 1 ELSE 0 END AS CanCancel,
        CASE WHEN m.State IN (3, 9) OR t.SubmitStartedUtc IS NOT NULL THEN 1 ELSE 0 END AS ProviderOutstanding,
        CASE WHEN m.LeaseExpiresUtc > SYSUTCDATETIME() THEN 1 ELSE 0 END AS ActiveLease,
        CASE WHEN (m.NotificationAccountId IS NULL AND b.AccountId IS NULL AND r.NotificationAccountId IS NULL)
            OR (@Operation IS NOT NULL AND b.OperationId IS NULL) THEN 1 ELSE 0 END AS RequiresReview
    FROM dbo.OutboundMessage m
    LEFT JOIN dbo.OutboundTemplateRequest t ON t.OutboundMessageId = m.OutboundMessageId
    LEFT JOIN dbo.AccountWorkBinding b ON b.WorkKind = 0 AND b.WorkId = m.OutboundMessageId
    LEFT JOIN dbo.AutoReplyRequest r ON r.AutoReplyRequestId = m.AutoReplyRequestId
    WHERE (m.NotificationAccountId = @Account OR b.AccountId = @Account
        OR r.NotificationAccountId = @Account
        OR (m.NotificationAccountId IS NULL AND b.AccountId IS NULL AND r.NotificationAccountId IS NULL
            AND EXISTS (SELECT 1 FROM dbo.AutoReplyRequestAccountCandidate candidate
                WHERE candidate.AutoReplyRequestId = r.AutoReplyRequestId
                    AND candidate.NotificationAccountId = @Account)))
        AND m.State IN (0, 1, 2, 3, 5, 9, 10)
        AND (@Operation IS NULL OR b.OperationId = @Operation OR b.OperationId IS NULL)
    UNION ALL
    SELECT 1, w.BusinessEventId, 0, 0, 0,
        CASE WHEN w.LeaseExpiresUtc > SYSUTCDATETIME() THEN 1 ELSE 0 END,
        CASE WHEN b.AccountId IS NULL OR (@Operation IS NOT NULL AND b.OperationId IS NULL) THEN 1 ELSE 0 END
    FROM dbo.DailyEntryGenerationWork w
    JOIN dbo.BusinessEvent e ON e.BusinessEventId = w.BusinessEventId AND e.State = 1
    LEFT JOIN dbo.AccountWorkBinding b ON b.WorkKind = 1 AND b.WorkId = w.BusinessEventId
    WHERE (b.AccountId = @Account OR b.AccountId IS NULL)
        AND (@Operation IS NULL OR b.OperationId = @Operation OR b.OperationId IS NULL)
    UNION ALL
    SELECT 2, r.AutoReplyRequestId, r.State, 0, 0,
        CASE WHEN r.LeaseExpiresUtc > SYSUTCDATETIME() THEN 1 ELSE 0 END,
        CASE WHEN r.NotificationAccountId IS NULL OR @Operation IS NOT NULL THEN 1 ELSE 0 END
    FROM dbo.AutoReplyRequest r
    WHERE r.State IN (0, 1, 2, 4) AND (r.NotificationAccountId = @Account OR EXISTS (
        SELECT 1 FROM dbo.AutoReplyRequestAccountCandidate c
        WHERE c.AutoReplyRequestId = r.AutoReplyRequestId AND c.NotificationAccountId = @Account))
    UNION ALL
    SELECT DISTINCT 3, e.ScheduledJobExecutionId, e.State, 0, 0,
        CASE WHEN e.LeaseExpiresUtc > SYSUTCDATETIME() THEN 1 ELSE 0 END,
        CASE WHEN b.AccountId IS NULL THEN 1 ELSE 0 END
    FROM dbo.ScheduledJobExecution e
    LEFT JOIN dbo.AccountWorkBinding b ON b.WorkKind = 3 AND b.WorkId = e.ScheduledJobExecutionId
    WHERE e.State IN (0, 1, 2, 4) AND (b.AccountId = @Account OR b.AccountId IS NULL)
)";public AccountLifecycleImpactStore(ISqlConnectionFactory factory,ISqlCommandDialect dialect){
connectionFactory=factory;commandDialect=dialect;}
/// <summary>
/// Opens a connection just for this read and passes it to AccountOperationReviewReader with no
/// transaction. The connection is disposed once the awaited read returns.
/// </summary>
public async Task<AccountOperationReviewSettings> ReadOperationSettingsAsync(long accountId,long operationId,CancellationToken cancellationToken){using DbConnection connection=await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);return await AccountOperationReviewReader.ReadAsync(connection,commandDialect,accountId,operationId,cancellationToken).ConfigureAwait(false);}
/// <summary>
/// Reads the full impact, since ReadItemsAsync keeps its default offset 0 and limit int.MaxValue.
/// AccountWorkGuard.EnterAsync runs inside the serializable transaction before any row is read. The
/// commit comes only after all rows are in memory, and an exception leaves the transaction to be
/// disposed uncommitted.
/// </summary>
public async Task<AccountChangeImpact> ReadAsync(long accountId,long? operationId,CancellationToken cancellationToken){using DbConnection connection=await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);using DbTransaction transaction=connection.BeginTransaction(IsolationLevel.Serializable);await AccountWorkGuard.EnterAsync(connection,transaction,commandDialect,cancellationToken).ConfigureAwait(false);List<AccountImpactItem> items=await ReadItemsAsync(connection,transaction,accountId,operationId,cancellationToken).ConfigureAwait(false);transaction.Commit();return Summarize(items);}
/// <summary>
/// Offset counts rows, not pages. With pageSize 50, offset 0 yields rows 1 to 50 and offset 50
/// yields rows 51 to 100, in Kind then Id order. Out-of-range arguments throw before a connection
/// is opened. Each page runs in its own transaction, so rows can shift between pages if the work
/// changes between calls.
/// </summary>
public async Task<IReadOnlyList<AccountImpactItem>> ReadPageAsync(long accountId,long? operationId,int offset,int pageSize,CancellationToken cancellationToken){if(offset<0 || pageSize<1 || pageSize>200) throw new ArgumentOutOfRangeException(nameof(pageSize));using DbConnection connection=await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);using DbTransaction transaction=connection.BeginTransaction(IsolationLevel.Serializable);await AccountWorkGuard.EnterAsync(connection,transaction,commandDialect,cancellationToken).ConfigureAwait(false);List<AccountImpactItem> items=await ReadItemsAsync(connection,transaction,accountId,operationId,cancellationToken,offset,pageSize).ConfigureAwait(false);transaction.Commit();return items;}
internal async Task<List<AccountImpactItem>> ReadItemsAsync(DbConnection connection,DbTransaction transaction,long accountId,long? operationId,CancellationToken cancellationToken,int offset=0,int limit=int.MaxValue)
{using DbCommand command=TemplateSql.Command(connection,transaction,commandDialect,ImpactSql+@"SELECT numbered.Kind, numbered.Id, numbered.State, numbered.CanCancel,
    numbered.ProviderOutstanding, numbered.ActiveLease, numbered.RequiresReview, message.RecipientAddress
FROM (SELECT *, ROW_NUMBER() OVER (ORDER BY Kind, Id) AS RowNumber FROM Impact) numbered
LEFT JOIN dbo.OutboundMessage message ON numbered.Kind = 0 AND message.OutboundMessageId = numbered.Id
WHERE RowNumber > @Offset AND RowNumber <= CONVERT(bigint, @Offset) + @Limit
ORDER BY Kind, Id;",("Account",DbType.Int64,accountId),("Operation",DbType.Int64,operationId),("Offset",DbType.Int32,offset),("Limit",DbType.Int32,limit));List<AccountImpactItem> result=new();using(DbDataReader reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))while(await reader.ReadAsync(cancellationToken).ConfigureAwait(false))result.Add(new((AccountWorkKind)Convert.ToByte(reader[0]),Convert.ToInt64(reader[1]),Convert.ToInt32(reader[2]),Convert.ToBoolean(reader[3]),Convert.ToBoolean(reader[4]),Convert.ToBoolean(reader[5]),Convert.ToBoolean(reader[6])){FrozenRecipient=reader.IsDBNull(7)?null:reader.GetString(7)});return result;}
/// <summary>
/// Derives six counts in memory, in this order: outbound messages without provider work
/// outstanding, items with provider work outstanding, items holding a live lease, daily entry
/// generation items, scheduled job execution items, and auto-reply or scheduled job items. For
/// example, take two outbound messages, one with ProviderOutstanding, plus one daily entry item
/// with a live lease. They give 1, 1, 1, 1, 0, 0.
/// </summary>
internal static AccountChangeImpact Summarize(IReadOnlyList<AccountImpactItem> items)=>new(items.Count(x=>x.Kind==AccountWorkKind.OutboundMessage && !x.ProviderOutstanding),items.Count(x=>x.ProviderOutstanding),items.Count(x=>x.HasActiveLease),items.Count(x=>x.Kind==AccountWorkKind.DailyEntryGeneration),items.Count(x=>x.Kind==AccountWorkKind.ScheduledJobExecution),items.Count(x=>x.Kind==AccountWorkKind.AutoReplyRequest || x.Kind==AccountWorkKind.ScheduledJob));
internal async Task<byte[]> FingerprintAsync(DbConnection connection,DbTransaction transaction,long accountId,CancellationToken cancellationToken){string[] queries=["SELECT * FROM dbo.NotificationAccount WHERE NotificationAccountId = @Account ORDER BY NotificationAccountId","SELECT * FROM dbo.AccountPhone WHERE NotificationAccountId = @Account ORDER BY AccountPhoneId","SELECT * FROM dbo.AccountOperationSetting WHERE NotificationAccountId = @Account ORDER BY AccountOperationSettingId","SELECT * FROM dbo.AccountGroupLink WHERE NotificationAccountId = @Account ORDER BY AccountGroupLinkId","SELECT * FROM dbo.AccountDocumentSetting WHERE NotificationAccountId = @Account ORDER BY AccountDocumentSettingId","SELECT * FROM dbo.AccountPrivateDeliveryException WHERE NotificationAccountId = @Account ORDER BY AccountPrivateDeliveryExceptionId","SELECT s.* FROM dbo.AccountGroupDeliverySetting s JOIN dbo.AccountGroupLink g ON g.AccountGroupLinkId = s.AccountGroupLinkId WHERE g.NotificationAccountId = @Account ORDER BY s.AccountGroupDeliverySettingId","SELECT ProducerKind, ProducerId, DocumentType, RowVer FROM dbo.TemplateDeliveryBinding ORDER BY ProducerKind, ProducerId, DocumentType","SELECT * FROM dbo.DailyEntryDocumentRule ORDER BY DailyEntryRuleId",@"SELECT j.ScheduledJobId, j.TaskKind, j.RecurrenceKind, j.LocalTime, j.TimeZoneId,
    j.TargetKind, j.TargetReference, j.DestinationKind, j.IsEnabled
FROM dbo.ScheduledJob j
WHERE j.TargetKind = 1 OR EXISTS (
    SELECT 1 FROM dbo.NotificationAccount a WHERE a.NotificationAccountId = @Account AND j.TargetKind = 2
        AND j.TargetReference IN (N'notification-account:' + CONVERT(nvarchar(30), a.NotificationAccountId),
            CONVERT(nvarchar(30), a.NotificationAccountId), a.ExchangeAccountId, a.AccountNumber))
    OR (j.TargetKind = 3 AND EXISTS (SELECT 1 FROM dbo.SchedulerAccountCollectionMember member
        WHERE member.NotificationAccountId = @Account
            AND j.TargetReference = CONVERT(nvarchar(30), member.SchedulerAccountCollectionId)))
ORDER BY j.ScheduledJobId","SELECT * FROM dbo.SchedulerAccountCollectionMember WHERE NotificationAccountId = @Account ORDER BY SchedulerAccountCollectionMemberId","SELECT c.* FROM dbo.SchedulerAccountCollection c WHERE EXISTS (SELECT 1 FROM dbo.SchedulerAccountCollectionMember m WHERE m.SchedulerAccountCollectionId = c.SchedulerAccountCollectionId AND m.NotificationAccountId = @Account) ORDER BY c.SchedulerAccountCollectionId","SELECT b.* FROM dbo.AccountWorkBinding b WHERE EXISTS (SELECT 1 FROM Impact i WHERE i.Kind = b.WorkKind AND i.Id = b.WorkId) ORDER BY b.WorkKind, b.WorkId, b.AccountSlotId","SELECT m.OutboundMessageId, m.RowVer FROM dbo.OutboundMessage m WHERE EXISTS (SELECT 1 FROM Impact i WHERE i.Kind = 0 AND i.Id = m.OutboundMessageId) ORDER BY m.OutboundMessageId","SELECT t.OutboundMessageId, t.RequestKey, t.RowVersion FROM dbo.OutboundTemplateRequest t WHERE EXISTS (SELECT 1 FROM Impact i WHERE i.Kind = 0 AND i.Id = t.OutboundMessageId) ORDER BY t.OutboundMessageId",@"SELECT w.BusinessEventId, w.PlanId, w.LeaseToken, w.LeaseExpiresUtc,
    w.NextAttemptUtc, w.BlockedReason, w.UpdatedUtc
FROM dbo.DailyEntryGenerationWork w
WHERE EXISTS (SELECT 1 FROM Impact i WHERE i.Kind = 1 AND i.Id = w.BusinessEventId)
ORDER BY w.BusinessEventId","SELECT r.AutoReplyRequestId, r.RowVer FROM dbo.AutoReplyRequest r WHERE EXISTS (SELECT 1 FROM Impact i WHERE i.Kind = 2 AND i.Id = r.AutoReplyRequestId) ORDER BY r.AutoReplyRequestId","SELECT c.* FROM dbo.AutoReplyRequestAccountCandidate c WHERE EXISTS (SELECT 1 FROM Impact i WHERE i.Kind = 2 AND i.Id = c.AutoReplyRequestId) ORDER BY c.AutoReplyRequestAccountCandidateId","SELECT e.ScheduledJobExecutionId, e.RowVer FROM dbo.ScheduledJobExecution e WHERE EXISTS (SELECT 1 FROM Impact i WHERE i.Kind = 3 AND i.Id = e.ScheduledJobExecutionId) ORDER BY e.ScheduledJobExecutionId"];using SHA256 hash=SHA256.Create();foreach(string query in queries){using DbCommand command=TemplateSql.Command(connection,transaction,commandDialect,ImpactSql+query+" FOR XML RAW, BINARY BASE64;",("Account",DbType.Int64,accountId),("Operation",DbType.Int64,null));StringBuilder content=new();using(DbDataReader reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))while(await reader.ReadAsync(cancellationToken).ConfigureAwait(false))content.Append(reader.GetString(0));byte[] bytes=Encoding.UTF8.GetBytes(query+"|"+content+"\n");hash.TransformBlock(bytes,0,bytes.Length,bytes,0);}hash.TransformFinalBlock([],0,0);return hash.Hash!;}}
