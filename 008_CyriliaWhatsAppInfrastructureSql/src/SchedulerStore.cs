/*
 * Persists scheduled jobs, account collections and per-occurrence executions in SQL Server tables,
 * and drives the dispatch cycle from claim to completion or failure. Editing calls
 * (`SaveJobAsync`, `SaveCollectionAsync`, `RequestRunNowAsync`) check row versions and write an
 * operator audit row. The dispatcher first calls `ClaimDueAsync` to lease executions; it then
 * passes each returned lease to `CompleteAsync` or `FailAsync`, which succeed only while the lease
 * token still matches. Job saves, manual runs and claims all take the same transaction-scoped
 * application lock, so these steps run one at a time. Parameter binding goes through `Add`, which
 * also rewrites named markers for a positional dialect.
 */
using Cyrilia.WhatsApp.Application.Scheduling;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Compatibility;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Cyrilia.WhatsApp.Application.Messaging;
using System.Security.Cryptography;
using System.Text;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Execution `State` values as this class writes them: 0 for a newly created execution, 1 when
/// leased, 3 when completed, 4 when waiting for a retry, 5 when dead-lettered or failed on an
/// account binding, and 6 when skipped. State 2 is treated like 1 wherever leases are checked, so
/// the set {0,1,2,4} counts as "active".
/// </summary>
public sealed class SchedulerStore : ISchedulerStore, ISchedulerManualRunStore
{
    /// <summary>
    /// Opens a new connection for every public call; no connection or transaction is kept between
    /// calls.
    /// </summary>
    private ISqlConnectionFactory _connectionFactory;
    /// <summary>
    /// Supplies the parameter-marker style checked in `Add` and is passed through to the account
    /// guard helpers.
    /// </summary>
    private ISqlCommandDialect _dialect;
    /// <summary>
    /// Holds, for each command in positional-marker mode, its original named SQL and the values
    /// bound so far. Entries are keyed weakly, so they go away once the command object is
    /// collected.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<DbCommand,OdbcBindings> _odbcBindings=new();
    public SchedulerStore(ISqlConnectionFactory factory, ISqlCommandDialect dialect) { _connectionFactory=factory; _dialect=dialect; }
    /// <summary>
    /// Returns every job, enabled ones first, then ordered by next run time and id. `LocalTime` is
    /// read as "hh:mm:ss" text (style 108) so that `ReadTime` can parse it.
    /// </summary>
    public async Task<IReadOnlyList<ScheduledJobRecord>> ReadJobsAsync(CancellationToken cancellationToken)
    {
        await using var connection=await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command=connection.CreateCommand();
        command.CommandText="SELECT ScheduledJobId,DisplayName,TaskKind,RecurrenceKind,CONVERT(varchar(8),LocalTime,108) AS LocalTimeText,TimeZoneId,\r\n       TargetKind,TargetReference,DestinationKind,Caption,MisfirePolicy,MisfireWindowSeconds,\r\n       NextRunUtc,IsEnabled,LastRunUtc,LastOutcome,RowVer\r\nFROM dbo.ScheduledJob ORDER BY IsEnabled DESC,NextRunUtc,ScheduledJobId;";
        var list=new List<ScheduledJobRecord>();
        await using var r=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while(await r.ReadAsync(cancellationToken).ConfigureAwait(false)) list.Add(ReadJob(r));
        return list;
    }
    /// <summary>
    /// Returns at most one execution per job: the one with the highest execution id. Jobs that have
    /// never run produce no row.
    /// </summary>
    public async Task<IReadOnlyList<ScheduledExecutionSummary>> ReadLatestExecutionsAsync(CancellationToken cancellationToken)
    {
        await using var connection=await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command=connection.CreateCommand();
        // The NOT EXISTS keeps a row only when no execution of the same job has a larger id. For
        // example, if job 7 has executions 10, 14 and 12, only 14 is kept.
        command.CommandText="SELECT e.ScheduledJobExecutionId,e.ScheduledJobId,e.State,e.DueUtc,\r\n       e.StartedUtc,e.CompletedUtc,e.AttemptCount,e.OutboundCount,\r\n       e.ErrorCode,e.ErrorText,e.SkippedReason\r\nFROM dbo.ScheduledJobExecution e\r\nWHERE NOT EXISTS(\r\n    SELECT 1\r\n    FROM dbo.ScheduledJobExecution newer\r\n    WHERE newer.ScheduledJobId=e.ScheduledJobId\r\n      AND newer.ScheduledJobExecutionId>e.ScheduledJobExecutionId)\r\nORDER BY e.ScheduledJobId;";
        var list=new List<ScheduledExecutionSummary>();
        await using var r=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // `DueUtc` is assumed non-null on every execution row; the other timestamps and text
        // columns may be NULL and map to null.
        while(await r.ReadAsync(cancellationToken).ConfigureAwait(false))
            list.Add(new(Convert.ToInt64(r["ScheduledJobExecutionId"]),Convert.ToInt64(r["ScheduledJobId"]),
                (ScheduledExecutionState)Convert.ToByte(r["State"]),ReadUtc(r["DueUtc"])!.Value,
                ReadUtc(r["StartedUtc"]),ReadUtc(r["CompletedUtc"]),Convert.ToInt32(r["AttemptCount"]),
                Convert.ToInt32(r["OutboundCount"]),r["ErrorCode"] is DBNull?null:Convert.ToString(r["ErrorCode"]),
                r["ErrorText"] is DBNull?null:Convert.ToString(r["ErrorText"]),
                r["SkippedReason"] is DBNull?null:Convert.ToString(r["SkippedReason"])));
        return list;
    }
    /// <summary>
    /// Folds the one-row-per-member join into one record per collection, with its member account
    /// ids.
    /// </summary>
    public async Task<IReadOnlyList<SchedulerAccountCollectionRecord>> ReadCollectionsAsync(CancellationToken cancellationToken)
    {
        await using var connection=await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command=connection.CreateCommand();
        // The LEFT JOIN still returns one row with a NULL member for a collection that has no
        // members, so such a collection appears with an empty list.
        command.CommandText="SELECT c.SchedulerAccountCollectionId,c.DisplayName,c.IsEnabled,c.RowVer,\r\n       m.NotificationAccountId\r\nFROM dbo.SchedulerAccountCollection c\r\nLEFT JOIN dbo.SchedulerAccountCollectionMember m ON m.SchedulerAccountCollectionId=c.SchedulerAccountCollectionId\r\nORDER BY c.DisplayName,c.SchedulerAccountCollectionId,m.NotificationAccountId;";
        // The first row seen for an id creates the tuple. Later rows only append to its shared
        // `Members` list.
        var rows=new Dictionary<long,(string Name,bool Enabled,byte[] Version,List<long> Members)>();
        await using var r=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while(await r.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var id=Convert.ToInt64(r["SchedulerAccountCollectionId"]);
            // Name, flag and row version come from the first row for the collection; they repeat
            // identically on the other joined rows.
            if(!rows.TryGetValue(id,out var item)) item=(Convert.ToString(r["DisplayName"])??"",Convert.ToBoolean(r["IsEnabled"]),(byte[])r["RowVer"],new List<long>());
            if(r["NotificationAccountId"] is not DBNull) item.Members.Add(Convert.ToInt64(r["NotificationAccountId"]));
            // Writing the tuple back is what stores a new entry. For an existing entry it
            // reassigns the same values and the same list.
            rows[id]=item;
        }
        // Output order follows the dictionary's enumeration, not the SQL ORDER BY.
        return rows.Select(x=>new SchedulerAccountCollectionRecord(x.Key,x.Value.Name,x.Value.Enabled,x.Value.Members,x.Value.Version)).ToArray();
    }
    /// <summary>
    /// Lists enabled notification accounts as target choices. NULL numbers or names become empty
    /// strings in SQL, and columns are read by position.
    /// </summary>
    public async Task<IReadOnlyList<SchedulerTargetOption>> ReadAccountTargetsAsync(CancellationToken cancellationToken)
    {
        await using var connection=await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command=connection.CreateCommand();
        command.CommandText="SELECT NotificationAccountId,ISNULL(AccountNumber,N''),ISNULL(AccountName,N'') FROM dbo.NotificationAccount WHERE IsEnabled=1 ORDER BY AccountName,AccountNumber;";
        var list=new List<SchedulerTargetOption>();
        await using var r=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while(await r.ReadAsync(cancellationToken).ConfigureAwait(false))
            list.Add(new(Convert.ToInt64(r[0]),Convert.ToString(r[1])??"",Convert.ToString(r[2])??""));
        return list;
    }
    /// <summary>
    /// Creates a job when `ScheduledJobId` is null, otherwise updates it guarded by its row
    /// version. On success it returns the new row version. Refusals return a result instead of
    /// throwing: governance errors, an active execution, or a version mismatch. A mismatch sets the
    /// second flag and the code CONCURRENCY_CONFLICT.
    /// </summary>
    public async Task<SchedulerMutationResult> SaveJobAsync(SaveScheduledJobCommand x,CancellationToken cancellationToken)
    {
        // Runs before any connection is opened, so bad input throws without touching the database.
        Validate(x);
        var definition=new ScheduleDefinition(x.ScheduledJobId??0,x.Task,x.Recurrence,x.LocalTime,x.TimeZoneId.Trim(),x.TargetKind,x.TargetReference?.Trim(),x.Destination,x.Caption?.Trim(),x.MisfirePolicy,TimeSpan.FromSeconds(x.MisfireWindowSeconds),x.IsEnabled);
        // A disabled job gets a NULL `NextRunUtc`. `ReadDueForUpdateAsync` also filters on
        // `IsEnabled`, so the claim cycle never picks such a job.
        var next=x.IsEnabled?SchedulerRecurrenceCalculator.NextOccurrence(definition,DateTime.UtcNow).DueUtc:(DateTime?)null;
        await using var connection=await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Serializable isolation holds the read ranges (such as the active-execution count) until
        // commit.
        await using var transaction=connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        await AccountWorkGuard.EnterAsync(connection,transaction,_dialect,cancellationToken).ConfigureAwait(false);
        // Takes the dispatch lock so the edit cannot interleave with `ClaimDueAsync` advancing or
        // leasing the same job.
        await LockDispatchAsync(connection,transaction,cancellationToken).ConfigureAwait(false);
        if(x.IsEnabled && x.TargetKind==ScheduledTargetKind.AccountCollection)
        {
            // Only enabled collection-targeted jobs are checked. A non-null message blocks the
            // save and is returned as the error code without committing.
            var governance=await AccountDependencyActivationGuard.ReadSchedulerErrorAsync(connection,transaction,_dialect,x.TargetReference,cancellationToken).ConfigureAwait(false);
            if(governance!=null) return new(false,false,x.ScheduledJobId,null,governance);
        }
        // Edits are refused while an execution of the job is pending, leased or waiting for retry.
        if(x.ScheduledJobId is {} updateId)
        {
            await using(var active=connection.CreateCommand()){ active.Transaction=transaction;
                active.CommandText="SELECT COUNT(*) FROM dbo.ScheduledJobExecution WHERE ScheduledJobId=@id AND State IN(0,1,2,4);";
                Add(active,"@id",DbType.Int64,updateId);
                if(Convert.ToInt32(await active.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))>0)
                    return new(false,false,updateId,null,"EXECUTION_ACTIVE");
            }
            // A row version is required only for updates, and it is checked after the
            // active-execution test.
            if(x.ExpectedRowVersion is not {Length:>0}) throw new ArgumentException("Expected row version is required.");
        }
        await using(var command=connection.CreateCommand())
        {
            long id;
            command.Transaction=transaction;
            if(x.ScheduledJobId is null)
            {
                // Returns the new identity in the same batch, so `id` comes from the scalar
                // result.
                command.CommandText="INSERT dbo.ScheduledJob(DisplayName,TaskKind,RecurrenceKind,LocalTime,TimeZoneId,TargetKind,TargetReference,\r\n  DestinationKind,Caption,MisfirePolicy,MisfireWindowSeconds,NextRunUtc,IsEnabled,CreatedUtc,UpdatedUtc,CreatedBy)\r\nVALUES(@name,@task,@recurrence,@time,@zone,@target,@reference,@destination,@caption,@misfire,@window,@next,@enabled,SYSUTCDATETIME(),SYSUTCDATETIME(),@operator);\r\nSELECT CAST(SCOPE_IDENTITY() AS bigint);";
                AddJobValues(command,x,next);
                Add(command,"@operator",DbType.String,x.OperatorName.Trim());
                id=Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
            }
            else
            {
                // The WHERE on `RowVer` makes the update affect zero rows if the job changed since
                // the caller read it. The trailing SELECT returns that count.
                command.CommandText="UPDATE dbo.ScheduledJob SET DisplayName=@name,TaskKind=@task,RecurrenceKind=@recurrence,LocalTime=@time,\r\n  TimeZoneId=@zone,TargetKind=@target,TargetReference=@reference,DestinationKind=@destination,Caption=@caption,\r\n  MisfirePolicy=@misfire,MisfireWindowSeconds=@window,NextRunUtc=@next,IsEnabled=@enabled,UpdatedUtc=SYSUTCDATETIME()\r\nWHERE ScheduledJobId=@id AND RowVer=@rowversion;\r\nSELECT @@ROWCOUNT;";
                AddJobValues(command,x,next);
                Add(command,"@id",DbType.Int64,x.ScheduledJobId.Value);Add(command,"@rowversion",DbType.Binary,x.ExpectedRowVersion!);
                // A count other than 1 means the version did not match or the id does not exist.
                // Both roll back and report a conflict.
                if(Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!=1)
                { transaction.Rollback(); return new(false,true,x.ScheduledJobId,null,"CONCURRENCY_CONFLICT"); }
                id=x.ScheduledJobId.Value;
            }
            // Rereads `RowVer` inside the transaction so the caller can make its next edit without
            // reloading.
            var rv=await ReadRowVersionAsync(connection,transaction,"dbo.ScheduledJob","ScheduledJobId",id,cancellationToken).ConfigureAwait(false);
            // Metadata stores enum values as numbers, e.g. "Enabled=True;Task=1;Recurrence=2".
            await InsertAuditAsync(connection,transaction,x.ScheduledJobId is null?"ScheduledJobCreated":"ScheduledJobUpdated","ScheduledJob",id,x.OperatorName,$"Enabled={x.IsEnabled};Task={(byte)x.Task};Recurrence={(byte)x.Recurrence}",cancellationToken).ConfigureAwait(false);
            transaction.Commit(); return new(true,false,id,rv,null);
        }
    }
    /// <summary>
    /// Creates or replaces an account collection. On update, the whole member list is deleted and
    /// inserted again. Unlike job saves, this does not take the dispatch lock.
    /// </summary>
    public async Task<SchedulerMutationResult> SaveCollectionAsync(SaveSchedulerAccountCollectionCommand x,CancellationToken cancellationToken)
    {
        if(string.IsNullOrWhiteSpace(x.DisplayName)||string.IsNullOrWhiteSpace(x.OperatorName))throw new ArgumentException("Collection name and operator are required.");
        // Non-positive and duplicate ids are dropped before the empty check. For example, {0, 5,
        // 5, 9} becomes {5, 9}, while {0, -1} throws.
        var members=x.NotificationAccountIds.Where(i=>i>0).Distinct().ToArray();if(members.Length==0)throw new ArgumentException("At least one account is required.");
        await using var connection=await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction=connection.BeginTransaction(IsolationLevel.Serializable);
        await AccountWorkGuard.EnterAsync(connection,transaction,_dialect,cancellationToken).ConfigureAwait(false);
        long id;
        if(x.SchedulerAccountCollectionId is null)
        {
            await using var command=connection.CreateCommand();command.Transaction=transaction;
            command.CommandText="INSERT dbo.SchedulerAccountCollection(DisplayName,IsEnabled,CreatedUtc,UpdatedUtc) VALUES(@name,@enabled,SYSUTCDATETIME(),SYSUTCDATETIME());SELECT CAST(SCOPE_IDENTITY() AS bigint);";
            Add(command,"@name",DbType.String,x.DisplayName.Trim());Add(command,"@enabled",DbType.Boolean,x.IsEnabled);id=Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
        }
        else
        {
            // Updates need the expected row version, checked here rather than by `Add`.
            if(x.ExpectedRowVersion is not {Length:>0})throw new ArgumentException("Expected row version is required.");
            await using(var command=connection.CreateCommand())
            {
                command.Transaction=transaction;command.CommandText="UPDATE dbo.SchedulerAccountCollection SET DisplayName=@name,IsEnabled=@enabled,UpdatedUtc=SYSUTCDATETIME() WHERE SchedulerAccountCollectionId=@id AND RowVer=@rv;SELECT @@ROWCOUNT;";
                Add(command,"@name",DbType.String,x.DisplayName.Trim());Add(command,"@enabled",DbType.Boolean,x.IsEnabled);Add(command,"@id",DbType.Int64,x.SchedulerAccountCollectionId.Value);Add(command,"@rv",DbType.Binary,x.ExpectedRowVersion!);
                // Zero rows means the collection changed or is gone. The transaction is rolled
                // back and the conflict flag is set.
                if(Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!=1){transaction.Rollback();return new(false,true,x.SchedulerAccountCollectionId,null,"CONCURRENCY_CONFLICT");}
            }
            id=x.SchedulerAccountCollectionId.Value;
            // Replacing all members keeps the stored set equal to the submitted set, with no
            // per-member diff.
            await using(var delete=connection.CreateCommand()){delete.Transaction=transaction;delete.CommandText="DELETE dbo.SchedulerAccountCollectionMember WHERE SchedulerAccountCollectionId=@id;";Add(delete,"@id",DbType.Int64,id);await delete.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);}
        }
        foreach(var member in members)
        {
            // The INSERT...SELECT WHERE EXISTS silently skips ids whose account is missing or has
            // `DeletedUtc` set, so fewer rows than requested may be stored.
            await using var add=connection.CreateCommand();add.Transaction=transaction;add.CommandText="INSERT dbo.SchedulerAccountCollectionMember(SchedulerAccountCollectionId,NotificationAccountId,CreatedUtc) SELECT @collection,@account,SYSUTCDATETIME() WHERE EXISTS(SELECT 1 FROM dbo.NotificationAccount WHERE NotificationAccountId=@account AND DeletedUtc IS NULL);";Add(add,"@collection",DbType.Int64,id);Add(add,"@account",DbType.Int64,member);
            await add.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        var rv=await ReadRowVersionAsync(connection,transaction,"dbo.SchedulerAccountCollection","SchedulerAccountCollectionId",id,cancellationToken).ConfigureAwait(false);
        // `Members` counts the filtered requested ids, including any the insert skipped.
        await InsertAuditAsync(connection,transaction,x.SchedulerAccountCollectionId is null?"SchedulerCollectionCreated":"SchedulerCollectionUpdated","SchedulerAccountCollection",id,x.OperatorName,$"Members={members.Length};Enabled={x.IsEnabled}",cancellationToken).ConfigureAwait(false);
        transaction.Commit();return new(true,false,id,rv,null);
    }
    /// <summary>
    /// Queues a one-off execution of a job outside its schedule. The call is idempotent per
    /// `requestId`: a repeat with the same id returns success with a null row version and queues
    /// nothing new. The job row itself is not modified, so the returned version equals the expected
    /// one.
    /// </summary>
    public async Task<SchedulerMutationResult> RequestRunNowAsync(long jobId,byte[] expectedRowVersion,Guid requestId,string operatorName,CancellationToken cancellationToken)
    {
        // The row version must be exactly 8 bytes, the request id non-empty, and the operator name
        // 1 to 100 characters and not blank.
        if(jobId<=0||expectedRowVersion is not {Length:8}||requestId==Guid.Empty||string.IsNullOrWhiteSpace(operatorName)||operatorName.Length>100)
            throw new ArgumentException("Invalid manual scheduler request.");
        await using var connection=await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // ReadCommitted is enough here because the dispatch lock taken next serializes this call
        // with claims and job saves.
        await using var transaction=connection.BeginTransaction(IsolationLevel.ReadCommitted);
        await AccountWorkGuard.EnterAsync(connection,transaction,_dialect,cancellationToken).ConfigureAwait(false);
        await LockDispatchAsync(connection,transaction,cancellationToken).ConfigureAwait(false);
        // Replay detection: the audit row written at the end of a previous successful call uses
        // the same entity id string and "RequestId=" metadata.
        await using(var replay=connection.CreateCommand())
        {
            replay.Transaction=transaction;
            replay.CommandText="SELECT COUNT(*) FROM dbo.OperatorAuditEvent WHERE EventType=N'ScheduledJobRunRequested' AND EntityType=N'ScheduledJob' AND EntityId=@id AND SafeMetadata=@key;";
            Add(replay,"@id",DbType.String,jobId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // "N" formatting gives 32 hex digits without hyphens, matching the metadata written by
            // `InsertAuditAsync` below.
            Add(replay,"@key",DbType.String,"RequestId="+requestId.ToString("N"));
            if(Convert.ToInt32(await replay.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))>0)
                return new(true,false,jobId,null,null);
        }
        await using(var enabled=connection.CreateCommand())
        {
            enabled.Transaction=transaction;
            enabled.CommandText="SELECT SettingValue FROM dbo.ProductSetting WHERE SettingKey=N'Scheduler.IsEnabled';";
            // A missing, NULL or unparsable setting counts as disabled, as does "false".
            if(!bool.TryParse(Convert.ToString(await enabled.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)),out var enabledValue)||!enabledValue)
                return new(false,false,jobId,null,"SCHEDULER_DISABLED");
        }
        ScheduledJobRecord job;
        await using(var read=connection.CreateCommand())
        {
            read.Transaction=transaction;
            read.CommandText="SELECT ScheduledJobId,DisplayName,TaskKind,RecurrenceKind,CONVERT(varchar(8),LocalTime,108) AS LocalTimeText,TimeZoneId,TargetKind,TargetReference,DestinationKind,Caption,MisfirePolicy,MisfireWindowSeconds,NextRunUtc,IsEnabled,LastRunUtc,LastOutcome,RowVer FROM dbo.ScheduledJob WHERE ScheduledJobId=@id;";
            Add(read,"@id",DbType.Int64,jobId);
            await using var reader=await read.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // Returning inside the using blocks disposes the reader and command; nothing has been
            // written yet, so nothing needs undoing.
            if(!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                return new(false,false,jobId,null,"JOB_NOT_FOUND");
            job=ReadJob(reader);
        }
        // A job with a pending, leased or retrying execution cannot get another queued run.
        await using(var active=connection.CreateCommand())
        {
            active.Transaction=transaction;
            active.CommandText="SELECT COUNT(*) FROM dbo.ScheduledJobExecution WHERE ScheduledJobId=@id AND State IN(0,1,2,4);";
            Add(active,"@id",DbType.Int64,jobId);
            if(Convert.ToInt32(await active.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))>0)
                return new(false,false,jobId,null,"EXECUTION_ACTIVE");
        }
        // The version is compared in memory against the row just read, after the existence and
        // activity checks.
        if(!job.RowVersion.AsSpan().SequenceEqual(expectedRowVersion))
            return new(false,true,jobId,null,"CONCURRENCY_CONFLICT");
        // Finds a due time unique for this job. It starts at the server's current UTC time rounded
        // to milliseconds by `datetime2(3)`. It moves forward 1 ms while an execution already has
        // that `DueUtc` or the job's `NextRunUtc` equals it. For example, if .000 is taken by an
        // execution, .001 is tried next.
        DateTime due;
        await using(var dueCommand=connection.CreateCommand())
        {
            dueCommand.Transaction=transaction;
            dueCommand.CommandText="DECLARE @due datetime2(3)=SYSUTCDATETIME();\r\nWHILE EXISTS(SELECT 1 FROM dbo.ScheduledJobExecution WHERE ScheduledJobId=@id AND DueUtc=@due)\r\n    OR EXISTS(SELECT 1 FROM dbo.ScheduledJob WHERE ScheduledJobId=@id AND NextRunUtc=@due)\r\n    SET @due=DATEADD(millisecond,1,@due);\r\nSELECT @due;";
            Add(dueCommand,"@id",DbType.Int64,jobId);
            due=DateTime.SpecifyKind(Convert.ToDateTime(await dueCommand.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)),DateTimeKind.Utc);
        }
        // The unique due time makes `EnsureExecutionAsync` create a new state-0 row with
        // `AvailableUtc` equal to `due`. `ClaimRetryExecutionsAsync` can then lease it, because it
        // picks up state 0 as well as 4.
        await EnsureExecutionAsync(connection,transaction,job,due,cancellationToken).ConfigureAwait(false);
        await InsertAuditAsync(connection,transaction,"ScheduledJobRunRequested","ScheduledJob",jobId,operatorName,"RequestId="+requestId.ToString("N"),cancellationToken).ConfigureAwait(false);
        transaction.Commit();
        return new(true,false,jobId,job.RowVersion,null);
    }
    /// <summary>
    /// Takes an exclusive application lock owned by the caller's transaction, so it is released at
    /// commit or rollback. Waits up to 10,000 ms.
    /// </summary>
    private static async Task LockDispatchAsync(DbConnection connection,DbTransaction transaction,CancellationToken cancellationToken)
    {
        await using var command=connection.CreateCommand(); command.Transaction=transaction;
        command.CommandText="DECLARE @result int;\r\nEXEC @result=sys.sp_getapplock @Resource=N'Cyrilia.Scheduler.Dispatch',\r\n    @LockMode=N'Exclusive', @LockOwner=N'Transaction', @LockTimeout=10000;\r\nSELECT @result;";
        // `sp_getapplock` returns 0 or 1 on success and a negative value on timeout, deadlock or
        // error; only negative values throw here.
        if(Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))<0)
            throw new InvalidOperationException("Scheduler dispatch lock unavailable; retry the same request.");
    }
    /// <summary>
    /// Leases up to `batchSize` executions for `owner`. Order matters: first recover expired
    /// leases, then claim retries and pending runs, then turn due jobs into new executions until
    /// the batch is full. Finally, check account bindings. Executions whose binding check fails are
    /// marked failed and left out of the result, but that marking is still committed.
    /// </summary>
    public async Task<IReadOnlyList<ClaimedScheduledExecution>> ClaimDueAsync(string owner,DateTime nowUtc,TimeSpan leaseDuration,int batchSize,CancellationToken cancellationToken)
    {
        // `batchSize` must be 1 to 100; it is also interpolated into TOP in the queries below.
        if(string.IsNullOrWhiteSpace(owner)||leaseDuration<=TimeSpan.Zero||batchSize<1||batchSize>100)throw new ArgumentException("Invalid scheduler claim request.");
        // An Unspecified `nowUtc` is taken as already UTC; a Local one is converted.
        nowUtc=EnsureUtc(nowUtc);
        await using var connection=await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction=connection.BeginTransaction(IsolationLevel.ReadCommitted);
        await AccountWorkGuard.EnterAsync(connection,transaction,_dialect,cancellationToken).ConfigureAwait(false);
        await LockDispatchAsync(connection,transaction,cancellationToken).ConfigureAwait(false);
        // Leases that expired before `now` return to state 4 with the lease cleared.
        // `AvailableUtc` is set 1 ms before `now`, so the retry claim that follows, which requires
        // `AvailableUtc<=@now`, can pick them up in this same call.
        await using(var recovery=connection.CreateCommand()){recovery.Transaction=transaction;recovery.CommandText="UPDATE dbo.ScheduledJobExecution SET State=4,AvailableUtc=DATEADD(millisecond,-1,@now),LeaseOwner=NULL,LeaseToken=NULL,LeaseExpiresUtc=NULL,ErrorCode=N'LEASE_EXPIRED',ErrorText=N'Execution lease expired and was recovered.' WHERE State IN(1,2) AND LeaseExpiresUtc<@now;";Add(recovery,"@now",DbType.DateTime2,nowUtc);await recovery.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);}
        // Retries and queued manual runs fill the batch first.
        var result=await ClaimRetryExecutionsAsync(connection,transaction,owner,nowUtc,leaseDuration,batchSize,cancellationToken).ConfigureAwait(false);
        // Only the remaining slots go to due jobs. For example, with batchSize 10 and 3 retries
        // claimed, at most 7 jobs are read; with 10 claimed, TOP (0) reads none.
        var jobs=await ReadDueForUpdateAsync(connection,transaction,nowUtc,batchSize-result.Count,cancellationToken).ConfigureAwait(false);
        foreach(var job in jobs)
        {
            // The next occurrence is computed from the occurrence being handled, not from
            // `nowUtc`. After a long outage, each cycle therefore moves forward one occurrence at
            // a time.
            var due=job.NextRunUtc!.Value;var next=SchedulerRecurrenceCalculator.NextOccurrence(job.ToDefinition(),due).DueUtc;
            // Late occurrences that the job's misfire policy does not allow are recorded as
            // skipped, and the job still advances to its next occurrence.
            if(!SchedulerRecurrenceCalculator.IsMisfireRunnable(job.ToDefinition(),due,nowUtc))
            {
                await RegisterSkippedAsync(connection,transaction,job,due,next,cancellationToken).ConfigureAwait(false);continue;
            }
            // Reuses an existing execution for the same job and due time if one exists, otherwise
            // creates one.
            var executionId=await EnsureExecutionAsync(connection,transaction,job,due,cancellationToken).ConfigureAwait(false);
            var token=Guid.NewGuid();
            await using var claim=connection.CreateCommand();claim.Transaction=transaction;
            // The state and availability conditions make the claim a no-op when the execution is
            // already leased, finished or not yet available. The trailing SELECT reports whether
            // this call won it.
            claim.CommandText="UPDATE dbo.ScheduledJobExecution SET State=1,LeaseOwner=@owner,LeaseToken=@token,LeaseExpiresUtc=@expires,StartedUtc=COALESCE(StartedUtc,@now),AttemptCount=AttemptCount+1 WHERE ScheduledJobExecutionId=@id AND State IN(0,4) AND AvailableUtc<=@now;SELECT @@ROWCOUNT;";
            Add(claim,"@owner",DbType.String,owner.Trim());Add(claim,"@token",DbType.Guid,token);Add(claim,"@expires",DbType.DateTime2,nowUtc.Add(leaseDuration));Add(claim,"@now",DbType.DateTime2,nowUtc);Add(claim,"@id",DbType.Int64,executionId);
            // Stays false when the reused execution was not claimable, for example one already
            // completed for this due time.
            var claimed=Convert.ToInt32(await claim.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))==1;
            // The job advances whether or not the claim succeeded, so a non-claimable occurrence
            // does not block later ones.
            await AdvanceJobAsync(connection,transaction,job.ScheduledJobId,due,next,cancellationToken).ConfigureAwait(false);
            // The business date is the due time's calendar day in the job's time zone. The attempt
            // number is read back after the increment, so a first claim reports 1.
            if(claimed)result.Add(new(executionId,job,due,BusinessDate.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(due,TimeZoneInfo.FindSystemTimeZoneById(job.TimeZoneId))),token,await ReadAttemptAsync(connection,transaction,executionId,cancellationToken).ConfigureAwait(false)));
        }
        // Binding capture runs inside the same transaction as the claims. Exceptions other than
        // the two caught below abort the whole claim.
        var verified=new List<ClaimedScheduledExecution>();
        foreach(var execution in result)
        {
            try
            {
                // Records the account work stamps seen now, which `CompleteAsync` compares against
                // later.
                var stamps=await ScheduledAccountBindingStore.CaptureAsync(connection,transaction,_dialect,execution,cancellationToken).ConfigureAwait(false);
                verified.Add(execution with{AccountBindings=stamps});
            }
            catch(InvalidOperationException exception) when(exception is Application.Accounts.AccountWorkChangedException or Application.Accounts.AccountDeletedException)
            {
                // The exception message becomes `ErrorCode`, and a fixed text is stored in
                // `ErrorText`. Setting state 5 with the lease cleared ends the execution without
                // further retries.
                await using var fail=TemplateSql.Command(connection,transaction,_dialect,"UPDATE dbo.ScheduledJobExecution SET State = 5, ErrorCode = @Code,\r\n    ErrorText = N'تغير ربط الحساب؛ راجع التشغيل السابق قبل إعادة المحاولة.',\r\n    LeaseOwner = NULL, LeaseToken = NULL, LeaseExpiresUtc = NULL,\r\n    CompletedUtc = SYSUTCDATETIME()\r\nWHERE ScheduledJobExecutionId = @Execution;",("Code",DbType.String,exception.Message),("Execution",DbType.Int64,execution.ScheduledJobExecutionId));
                await fail.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        // The commit releases the dispatch lock and makes all leases, skips and job advances
        // visible together.
        transaction.Commit();return verified;
    }
    /// <summary>
    /// Writes the outbound messages for a leased execution and marks it completed, all in one
    /// serializable transaction. It throws, leaving nothing committed, if an account binding
    /// changed or the lease is no longer valid. Messages already written for the same execution and
    /// draft position are not inserted again.
    /// </summary>
    public async Task CompleteAsync(ClaimedScheduledExecution execution,IReadOnlyList<ScheduledOutboundDraft> messages,CancellationToken cancellationToken)
    {
        await using var connection=await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction=connection.BeginTransaction(IsolationLevel.Serializable);
        await AccountWorkGuard.EnterAsync(connection,transaction,_dialect,cancellationToken).ConfigureAwait(false);
        // Visits drafts that name an account, in ascending account id order, a fixed order for
        // every call.
        foreach(var accessBinding in messages.Where(request=>request.NotificationAccountId.HasValue).OrderBy(request=>request.NotificationAccountId))
        {
            var current=await AccountWorkGuard.ReadAsync(connection,transaction,_dialect,AccountWorkKind.SchedulerExecute,execution.ScheduledJobExecutionId,accessBinding.NotificationAccountId!.Value,cancellationToken).ConfigureAwait(false);
            // A recorded stamp that differs from the draft's stamp means the account binding
            // changed after the draft was made.
            if(current!=null&&current!=accessBinding.WorkStamp)throw new AccountWorkChangedException("ACCOUNT_BINDING_CHANGED");
            // If bindings were captured at claim time, a missing recorded stamp means the binding
            // cannot be confirmed.
            if(execution.AccountBindings!=null&&current==null)throw new AccountWorkChangedException("SCHEDULED_BINDING_UNVERIFIED");
            await AccountWorkGuard.RequireDraftAsync(connection,transaction,_dialect,accessBinding.NotificationAccountId!.Value,accessBinding.WorkStamp,cancellationToken).ConfigureAwait(false);
        }
        // The lease is checked after the binding checks and before any message is written. Its row
        // is held with UPDLOCK and HOLDLOCK until commit.
        await RequireLeaseAsync(connection,transaction,execution,cancellationToken).ConfigureAwait(false);
        // Counts only messages inserted by this call; drafts whose key already exists do not
        // count.
        int count=0;
        for(var index=0;index<messages.Count;index++)
        {
            var draft=messages[index];
            ValidateDraft(draft);
            // The idempotency key hashes the execution id, the draft's position, the recipient
            // type, the trimmed address and the operation code. The same list passed again for the
            // same execution yields the same keys. The same recipient at two positions yields two
            // distinct keys.
            var key=Sha256($"Scheduled|{execution.ScheduledJobExecutionId}|{index}|{(byte)draft.RecipientType}|{draft.RecipientAddress.Trim()}|{draft.OperationCode}");
            // The availability check applies only to messages not yet stored, so an already
            // written message is not rejected if its account changed afterwards.
            if(!await AccountDeletionGuard.MessageExistsAsync(connection,transaction,_dialect,key,cancellationToken).ConfigureAwait(false))
                await AccountDeletionGuard.RequireAvailableAsync(connection,transaction,_dialect,draft.NotificationAccountId,cancellationToken).ConfigureAwait(false);
            await using var command=connection.CreateCommand(); command.Transaction=transaction;
            // UPDLOCK and HOLDLOCK on the key lookup keep the check and the insert atomic within
            // this transaction. The batch returns the new id, or NULL when the key exists.
            command.CommandText="IF NOT EXISTS(SELECT 1 FROM dbo.OutboundMessage WITH(UPDLOCK,HOLDLOCK) WHERE OutgoingIdempotencyKey=@key)\r\nBEGIN\r\n INSERT dbo.OutboundMessage(BusinessEventId,NotificationAccountId,MessageTemplateVersionId,RecipientType,RecipientAddress,MessageText,State,OutgoingIdempotencyKey,AvailableUtc,AttemptCount,CreatedUtc,RoutingOperationCode,RoutingBranchReference,SourceKind,ScheduledJobExecutionId)\r\n VALUES(NULL,@account,NULL,@type,@recipient,@text,0,@key,SYSUTCDATETIME(),0,SYSUTCDATETIME(),@operation,@branch,2,@execution);\r\n SELECT CAST(SCOPE_IDENTITY() AS bigint);\r\nEND ELSE SELECT CAST(NULL AS bigint);";
            Add(command,"@key",DbType.Binary,key);Add(command,"@account",DbType.Int64,(object?)draft.NotificationAccountId??DBNull.Value);Add(command,"@type",DbType.Byte,(byte)draft.RecipientType);Add(command,"@recipient",DbType.String,draft.RecipientAddress.Trim());Add(command,"@text",DbType.String,(object?)draft.MessageText??DBNull.Value);Add(command,"@operation",DbType.String,draft.OperationCode.Trim());Add(command,"@branch",DbType.String,(object?)draft.RoutingBranchReference??DBNull.Value);Add(command,"@execution",DbType.Int64,execution.ScheduledJobExecutionId);
            var inserted=await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // Follow-up rows are written only for a new message: work records, the template
            // request and the attachment.
            if(inserted is not null and not DBNull)
            {
                if(draft.NotificationAccountId is long accountId)
                {
                    // The current account stamp is recorded against both the new message and the
                    // execution.
                    var current=await AccountWorkGuard.RequireDraftAsync(connection,transaction,_dialect,accountId,draft.WorkStamp,cancellationToken).ConfigureAwait(false);
                    await AccountWorkGuard.RecordAsync(connection,transaction,_dialect,AccountWorkKind.OutboundMessage,Convert.ToInt64(inserted),current,cancellationToken).ConfigureAwait(false);
                    await AccountWorkGuard.RecordAsync(connection,transaction,_dialect,AccountWorkKind.SchedulerExecute,execution.ScheduledJobExecutionId,current,cancellationToken).ConfigureAwait(false);
                }
                count++;
                if(draft.Template!=null)
                    await OutboundTemplateRequestWriter.InsertAsync(connection,transaction,_dialect,
                        Convert.ToInt64(inserted),draft.Template,cancellationToken).ConfigureAwait(false);
                // `ValidateDraft` rejects a draft with both a template and an attachment, so at
                // most one of these inserts runs per message.
                if(draft.Attachment!=null)await InsertAttachmentAsync(connection,transaction,Convert.ToInt64(inserted),draft.Attachment,cancellationToken).ConfigureAwait(false);
            }
        }
        // Completion requires the lease token to still match. If it does not, the exception rolls
        // back every message inserted above.
        await using(var done=connection.CreateCommand()){done.Transaction=transaction;done.CommandText="UPDATE dbo.ScheduledJobExecution SET State=3,CompletedUtc=SYSUTCDATETIME(),OutboundCount=@count,LeaseOwner=NULL,LeaseToken=NULL,LeaseExpiresUtc=NULL,ErrorCode=NULL,ErrorText=NULL WHERE ScheduledJobExecutionId=@id AND LeaseToken=@token;SELECT @@ROWCOUNT;";Add(done,"@count",DbType.Int32,count);Add(done,"@id",DbType.Int64,execution.ScheduledJobExecutionId);Add(done,"@token",DbType.Guid,execution.LeaseToken);if(Convert.ToInt32(await done.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!=1)throw new InvalidOperationException("Scheduler execution lease was lost during completion.");}
        // The outcome text records the inserted count, e.g. "Completed:3".
        await using(var job=connection.CreateCommand()){job.Transaction=transaction;job.CommandText="UPDATE dbo.ScheduledJob SET LastRunUtc=SYSUTCDATETIME(),LastOutcome=@outcome,UpdatedUtc=SYSUTCDATETIME() WHERE ScheduledJobId=@id;";Add(job,"@outcome",DbType.String,$"Completed:{count}");Add(job,"@id",DbType.Int64,execution.Job.ScheduledJobId);await job.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);}
        transaction.Commit();
    }
    /// <summary>
    /// Ends a leased attempt as either a retry (state 4) or a dead letter (state 5). The retry
    /// delay is 5·2^attempt seconds, with the exponent capped at 10 and the delay at 900. For
    /// example, attempt 1 waits 10 s, attempt 3 waits 40 s, and attempt 8 gives 1,280 s, capped to
    /// 900 s.
    /// </summary>
    public async Task FailAsync(ClaimedScheduledExecution execution,string code,string text,int maxAttempts,DateTime nowUtc,CancellationToken cancellationToken)
    {
        // `maxAttempts` below 1 is raised to 1. With `maxAttempts` 3, attempts 1 and 2 retry and
        // attempt 3 is dead-lettered.
        maxAttempts=Math.Max(1,maxAttempts);bool dead=execution.AttemptNo>=maxAttempts;var delay=TimeSpan.FromSeconds(Math.Min(900,Math.Pow(2,Math.Min(10,execution.AttemptNo))*5));
        await using var connection=await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);await using var transaction=connection.BeginTransaction(IsolationLevel.Serializable);
        await AccountWorkGuard.EnterAsync(connection,transaction,_dialect,cancellationToken).ConfigureAwait(false);
        // A null code becomes SCHEDULE_FAILED. The code is cut to 100 characters and the text to
        // 500. `CompletedUtc` is set only for dead letters, and the token check throws if the
        // lease was lost.
        await using(var command=connection.CreateCommand()){command.Transaction=transaction;command.CommandText="UPDATE dbo.ScheduledJobExecution SET State=@state,AvailableUtc=@available,CompletedUtc=CASE WHEN @state=5 THEN SYSUTCDATETIME() ELSE NULL END,ErrorCode=@code,ErrorText=@text,LeaseOwner=NULL,LeaseToken=NULL,LeaseExpiresUtc=NULL WHERE ScheduledJobExecutionId=@id AND LeaseToken=@token;SELECT @@ROWCOUNT;";Add(command,"@state",DbType.Byte,dead?(byte)5:(byte)4);Add(command,"@available",DbType.DateTime2,EnsureUtc(nowUtc).Add(delay));Add(command,"@code",DbType.String,(code??"SCHEDULE_FAILED")[..Math.Min((code??"SCHEDULE_FAILED").Length,100)]);Add(command,"@text",DbType.String,(text??"")[..Math.Min((text??"").Length,500)]);Add(command,"@id",DbType.Int64,execution.ScheduledJobExecutionId);Add(command,"@token",DbType.Guid,execution.LeaseToken);if(Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!=1)throw new InvalidOperationException("Scheduler execution lease was lost during failure completion.");}
        // The job's last outcome shows only whether a retry was scheduled or the execution was
        // dead-lettered.
        await using(var job=connection.CreateCommand()){job.Transaction=transaction;job.CommandText="UPDATE dbo.ScheduledJob SET LastRunUtc=SYSUTCDATETIME(),LastOutcome=@outcome,UpdatedUtc=SYSUTCDATETIME() WHERE ScheduledJobId=@id;";Add(job,"@outcome",DbType.String,dead?"DeadLetter":"RetryScheduled");Add(job,"@id",DbType.Int64,execution.Job.ScheduledJobId);await job.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);}
        transaction.Commit();
    }
    /// <summary>
    /// Reads enabled jobs due by `now` that have no pending, leased or retrying execution, earliest
    /// first. UPDLOCK with READPAST skips rows another transaction has locked instead of waiting
    /// for them.
    /// </summary>
    async Task<List<ScheduledJobRecord>> ReadDueForUpdateAsync(DbConnection connection,DbTransaction transaction,DateTime now,int batch,CancellationToken cancellationToken)
    {
        // `batch` is interpolated into TOP; callers pass a value from 0 to 100.
        await using var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText=$"SELECT TOP ({batch}) ScheduledJobId,DisplayName,TaskKind,RecurrenceKind,CONVERT(varchar(8),LocalTime,108) AS LocalTimeText,TimeZoneId,TargetKind,TargetReference,DestinationKind,Caption,MisfirePolicy,MisfireWindowSeconds,NextRunUtc,IsEnabled,LastRunUtc,LastOutcome,RowVer FROM dbo.ScheduledJob WITH(UPDLOCK,READPAST,ROWLOCK) WHERE IsEnabled=1 AND NextRunUtc<=@now AND NOT EXISTS(SELECT 1 FROM dbo.ScheduledJobExecution e WHERE e.ScheduledJobId=ScheduledJob.ScheduledJobId AND e.State IN(0,1,2,4)) ORDER BY NextRunUtc,ScheduledJobId;";Add(command,"@now",DbType.DateTime2,now);
        var list=new List<ScheduledJobRecord>();await using var r=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);while(await r.ReadAsync(cancellationToken).ConfigureAwait(false))list.Add(ReadJob(r));return list;
    }
    /// <summary>
    /// Leases executions in state 0 or 4 whose `AvailableUtc` has passed, oldest first. Jobs that
    /// already have a leased execution are left out.
    /// </summary>
    async Task<List<ClaimedScheduledExecution>> ClaimRetryExecutionsAsync(DbConnection connection,DbTransaction transaction,string owner,DateTime now,TimeSpan leaseDuration,int batch,CancellationToken cancellationToken)
    {
        // Returns an empty list without querying when the batch is already full.
        if(batch<=0)return new();
        await using var read=connection.CreateCommand();read.Transaction=transaction;read.CommandText=$"SELECT TOP ({batch}) e.ScheduledJobExecutionId,e.DueUtc,e.BusinessDate,\r\n       j.ScheduledJobId,j.DisplayName,j.TaskKind,j.RecurrenceKind,CONVERT(varchar(8),j.LocalTime,108) AS LocalTimeText,j.TimeZoneId,\r\n       j.TargetKind,j.TargetReference,j.DestinationKind,j.Caption,j.MisfirePolicy,j.MisfireWindowSeconds,\r\n       j.NextRunUtc,j.IsEnabled,j.LastRunUtc,j.LastOutcome,j.RowVer\r\nFROM dbo.ScheduledJobExecution e WITH(UPDLOCK,READPAST,ROWLOCK)\r\nINNER JOIN dbo.ScheduledJob j ON j.ScheduledJobId=e.ScheduledJobId\r\nWHERE e.State IN(0,4) AND e.AvailableUtc<=@now AND NOT EXISTS(SELECT 1 FROM dbo.ScheduledJobExecution busy WHERE busy.ScheduledJobId=e.ScheduledJobId AND busy.State IN(1,2))\r\nORDER BY e.AvailableUtc,e.ScheduledJobExecutionId;";
        Add(read,"@now",DbType.DateTime2,now);
        var candidates=new List<(long Id,DateTime Due,BusinessDate Date,ScheduledJobRecord Job)>();
        // `DueUtc` is marked UTC; the stored business date is reused rather than recomputed.
        await using(var r=await read.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false)){while(await r.ReadAsync(cancellationToken).ConfigureAwait(false))candidates.Add((Convert.ToInt64(r["ScheduledJobExecutionId"]),DateTime.SpecifyKind(Convert.ToDateTime(r["DueUtc"]),DateTimeKind.Utc),BusinessDate.FromDateTime(Convert.ToDateTime(r["BusinessDate"])),ReadJob(r)));}
        var result=new List<ClaimedScheduledExecution>();
        // The filter is re-evaluated as the loop runs, so once one execution of a job is claimed,
        // later candidates for the same job are skipped. At most one execution per job is leased
        // per call.
        foreach(var x in candidates.Where(item=>!result.Any(other=>other.Job.ScheduledJobId==item.Job.ScheduledJobId)))
        {
            var token=Guid.NewGuid();
            await using var claim=connection.CreateCommand();claim.Transaction=transaction;claim.CommandText="UPDATE dbo.ScheduledJobExecution SET State=1,LeaseOwner=@owner,LeaseToken=@token,LeaseExpiresUtc=@expires,StartedUtc=COALESCE(StartedUtc,SYSUTCDATETIME()),AttemptCount=AttemptCount+1 WHERE ScheduledJobExecutionId=@id AND State IN(0,4) AND AvailableUtc<=@now;SELECT @@ROWCOUNT;";
            Add(claim,"@owner",DbType.String,owner.Trim());Add(claim,"@token",DbType.Guid,token);Add(claim,"@expires",DbType.DateTime2,now.Add(leaseDuration));Add(claim,"@id",DbType.Int64,x.Id);Add(claim,"@now",DbType.DateTime2,now);
            // The returned attempt number is read after the increment.
            if(Convert.ToInt32(await claim.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))==1)result.Add(new(x.Id,x.Job,x.Due,x.Date,token,await ReadAttemptAsync(connection,transaction,x.Id,cancellationToken).ConfigureAwait(false)));
        }
        return result;
    }
    /// <summary>
    /// Returns the id of the execution for (job, due), inserting a state-0 row first if none
    /// exists. UPDLOCK and HOLDLOCK keep two callers from both inserting for the same pair. The
    /// business date is the due time's local calendar day. For example, 21:30 UTC in a zone three
    /// hours ahead is 00:30 local, so the following day is stored.
    /// </summary>
    async Task<long> EnsureExecutionAsync(DbConnection connection,DbTransaction transaction,ScheduledJobRecord job,DateTime due,CancellationToken cancellationToken)
    {
        await using var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText="IF NOT EXISTS(SELECT 1 FROM dbo.ScheduledJobExecution WITH(UPDLOCK,HOLDLOCK) WHERE ScheduledJobId=@job AND DueUtc=@due) INSERT dbo.ScheduledJobExecution(ScheduledJobId,DueUtc,BusinessDate,State,AvailableUtc,AttemptCount,OutboundCount,CreatedUtc) VALUES(@job,@due,@date,0,@due,0,0,SYSUTCDATETIME());SELECT ScheduledJobExecutionId FROM dbo.ScheduledJobExecution WHERE ScheduledJobId=@job AND DueUtc=@due;";Add(command,"@job",DbType.Int64,job.ScheduledJobId);Add(command,"@due",DbType.DateTime2,due);var local=TimeZoneInfo.ConvertTimeFromUtc(due,TimeZoneInfo.FindSystemTimeZoneById(job.TimeZoneId));Add(command,"@date",DbType.Date,BusinessDate.FromDateTime(local).ToDateTime(Cyrilia.WhatsApp.Compatibility.TimeOfDay.MinValue,DateTimeKind.Unspecified));return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }
    /// <summary>
    /// Records a skipped occurrence as a state-6 execution with reason MISFIRE_POLICY_SKIP, unless
    /// one already exists for that due time. It then advances the job and sets its last outcome.
    /// </summary>
    async Task RegisterSkippedAsync(DbConnection connection,DbTransaction transaction,ScheduledJobRecord job,DateTime due,DateTime next,CancellationToken cancellationToken)
    {
        await using var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText="IF NOT EXISTS(SELECT 1 FROM dbo.ScheduledJobExecution WHERE ScheduledJobId=@job AND DueUtc=@due) INSERT dbo.ScheduledJobExecution(ScheduledJobId,DueUtc,BusinessDate,State,AvailableUtc,AttemptCount,OutboundCount,SkippedReason,CompletedUtc,CreatedUtc) VALUES(@job,@due,@date,6,@due,0,0,N'MISFIRE_POLICY_SKIP',SYSUTCDATETIME(),SYSUTCDATETIME());";Add(command,"@job",DbType.Int64,job.ScheduledJobId);Add(command,"@due",DbType.DateTime2,due);var local=TimeZoneInfo.ConvertTimeFromUtc(due,TimeZoneInfo.FindSystemTimeZoneById(job.TimeZoneId));Add(command,"@date",DbType.Date,BusinessDate.FromDateTime(local).ToDateTime(Cyrilia.WhatsApp.Compatibility.TimeOfDay.MinValue,DateTimeKind.Unspecified));await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await AdvanceJobAsync(connection,transaction,job.ScheduledJobId,due,next,cancellationToken).ConfigureAwait(false);
        await using var update=connection.CreateCommand();update.Transaction=transaction;update.CommandText="UPDATE dbo.ScheduledJob SET LastRunUtc=SYSUTCDATETIME(),LastOutcome=N'Skipped:MISFIRE_POLICY_SKIP',UpdatedUtc=SYSUTCDATETIME() WHERE ScheduledJobId=@id;";Add(update,"@id",DbType.Int64,job.ScheduledJobId);await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Moves `NextRunUtc` from `due` to `next` only if it still equals `due`. If a save changed the
    /// schedule in the meantime, the update matches no row and the saved value stands.
    /// </summary>
    async Task AdvanceJobAsync(DbConnection connection,DbTransaction transaction,long id,DateTime due,DateTime next,CancellationToken cancellationToken)
    {
        await using var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText="UPDATE dbo.ScheduledJob SET NextRunUtc=@next,UpdatedUtc=SYSUTCDATETIME() WHERE ScheduledJobId=@id AND NextRunUtc=@due;";Add(command,"@next",DbType.DateTime2,next);Add(command,"@id",DbType.Int64,id);Add(command,"@due",DbType.DateTime2,due);await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Returns the stored `AttemptCount`, which the claim updates have already incremented.
    /// </summary>
    async Task<int> ReadAttemptAsync(DbConnection connection,DbTransaction transaction,long id,CancellationToken cancellationToken)
    {
        await using var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText="SELECT AttemptCount FROM dbo.ScheduledJobExecution WHERE ScheduledJobExecutionId=@id;";Add(command,"@id",DbType.Int64,id);return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }
    /// <summary>
    /// Throws unless the execution still carries this lease token, is in state 1 or 2, and its
    /// lease ends after the server's current UTC time. The row lock is held to commit.
    /// </summary>
    async Task RequireLeaseAsync(DbConnection connection,DbTransaction transaction,ClaimedScheduledExecution x,CancellationToken cancellationToken)
    {
        await using var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText="SELECT COUNT(*) FROM dbo.ScheduledJobExecution WITH(UPDLOCK,HOLDLOCK) WHERE ScheduledJobExecutionId=@id AND LeaseToken=@token AND State IN(1,2) AND LeaseExpiresUtc>SYSUTCDATETIME();";Add(command,"@id",DbType.Int64,x.ScheduledJobExecutionId);Add(command,"@token",DbType.Guid,x.LeaseToken);if(Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))!=1)throw new InvalidOperationException("Scheduler execution lease is no longer valid.");
    }
    /// <summary>
    /// Stores the attachment bytes with their SHA-256 hash. `RenderFormat` is always 0 here.
    /// </summary>
    async Task InsertAttachmentAsync(DbConnection connection,DbTransaction transaction,long messageId,ScheduledOutboundAttachment x,CancellationToken cancellationToken)
    {
        await using var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText="INSERT dbo.OutboundAttachment(OutboundMessageId,DocumentTemplateVersionId,FileName,ContentType,RenderFormat,RenderedBytes,ContentHash,CreatedUtc,DeliveryKind,MetadataText) VALUES(@message,@template,@name,@type,0,@bytes,@hash,SYSUTCDATETIME(),@kind,@metadata);";Add(command,"@message",DbType.Int64,messageId);Add(command,"@template",DbType.Int64,(object?)x.DocumentTemplateVersionId??DBNull.Value);Add(command,"@name",DbType.String,x.FileName);Add(command,"@type",DbType.String,x.ContentType);Add(command,"@bytes",DbType.Binary,x.Content);Add(command,"@hash",DbType.Binary,Sha256(x.Content));Add(command,"@kind",DbType.Byte,x.DeliveryKind);Add(command,"@metadata",DbType.String,(object?)x.MetadataText??DBNull.Value);await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// `table` and `idColumn` are placed into the SQL text; callers pass fixed names. Throws when
    /// no row is found.
    /// </summary>
    async Task<byte[]> ReadRowVersionAsync(DbConnection connection,DbTransaction transaction,string table,string idColumn,long id,CancellationToken cancellationToken)
    {await using var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText=$"SELECT RowVer FROM {table} WHERE {idColumn}=@id;";Add(command,"@id",DbType.Int64,id);return(byte[])await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)??throw new InvalidOperationException("Saved scheduler entity not found.");}
    /// <summary>
    /// `EntityId` is written as an invariant-culture string, the same form the run-now replay query
    /// compares against.
    /// </summary>
    async Task InsertAuditAsync(DbConnection connection,DbTransaction transaction,string eventType,string entity,long id,string op,string metadata,CancellationToken cancellationToken)
    {await using var command=connection.CreateCommand();command.Transaction=transaction;command.CommandText="INSERT dbo.OperatorAuditEvent(EventType,EntityType,EntityId,OperatorName,SafeMetadata,CreatedUtc) VALUES(@event,@entity,@id,@operator,@metadata,SYSUTCDATETIME());";Add(command,"@event",DbType.String,eventType);Add(command,"@entity",DbType.String,entity);Add(command,"@id",DbType.String,id.ToString(System.Globalization.CultureInfo.InvariantCulture));Add(command,"@operator",DbType.String,op.Trim());Add(command,"@metadata",DbType.String,metadata);await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);}
    /// <summary>
    /// Binds the parameters shared by the job INSERT and UPDATE. Strings are trimmed, null optional
    /// values become DBNull, and a null `next` stores NULL.
    /// </summary>
    void AddJobValues(DbCommand command,SaveScheduledJobCommand x,DateTime? next)
    {Add(command,"@name",DbType.String,x.DisplayName.Trim());Add(command,"@task",DbType.Byte,(byte)x.Task);Add(command,"@recurrence",DbType.Byte,(byte)x.Recurrence);Add(command,"@time",DbType.Time,x.LocalTime.ToTimeSpan());Add(command,"@zone",DbType.String,x.TimeZoneId.Trim());Add(command,"@target",DbType.Byte,(byte)x.TargetKind);Add(command,"@reference",DbType.String,(object?)x.TargetReference?.Trim()??DBNull.Value);Add(command,"@destination",DbType.Byte,(byte)x.Destination);Add(command,"@caption",DbType.String,(object?)x.Caption?.Trim()??DBNull.Value);Add(command,"@misfire",DbType.Byte,(byte)x.MisfirePolicy);Add(command,"@window",DbType.Int32,x.MisfireWindowSeconds);Add(command,"@next",DbType.DateTime2,(object?)next??DBNull.Value);Add(command,"@enabled",DbType.Boolean,x.IsEnabled);}
    /// <summary>
    /// Maps one job row. Timestamps are marked UTC, NULL optional columns become null, and a NULL
    /// time zone id falls back to a fixed zone name.
    /// </summary>
    static ScheduledJobRecord ReadJob(DbDataReader r)=>new(Convert.ToInt64(r["ScheduledJobId"]),Convert.ToString(r["DisplayName"])??"",(ScheduledTaskKind)Convert.ToByte(r["TaskKind"]),(ScheduleRecurrenceKind)Convert.ToByte(r["RecurrenceKind"]),ReadTime(r["LocalTimeText"]),Convert.ToString(r["TimeZoneId"])??"Arab Standard Time",(ScheduledTargetKind)Convert.ToByte(r["TargetKind"]),r["TargetReference"] is DBNull?null:Convert.ToString(r["TargetReference"]),(ScheduledDestinationKind)Convert.ToByte(r["DestinationKind"]),r["Caption"] is DBNull?null:Convert.ToString(r["Caption"]),(ScheduleMisfirePolicy)Convert.ToByte(r["MisfirePolicy"]),Convert.ToInt32(r["MisfireWindowSeconds"]),r["NextRunUtc"] is DBNull?null:DateTime.SpecifyKind(Convert.ToDateTime(r["NextRunUtc"]),DateTimeKind.Utc),Convert.ToBoolean(r["IsEnabled"]),r["LastRunUtc"] is DBNull?null:DateTime.SpecifyKind(Convert.ToDateTime(r["LastRunUtc"]),DateTimeKind.Utc),r["LastOutcome"] is DBNull?null:Convert.ToString(r["LastOutcome"]),(byte[])r["RowVer"]);
    static DateTime? ReadUtc(object value)=>value is DBNull?null:DateTime.SpecifyKind(Convert.ToDateTime(value),DateTimeKind.Utc);
    /// <summary>
    /// Parses the "hh:mm:ss" text from style 108 and keeps whole seconds. For example, "07:30:05"
    /// becomes 7, 30, 5.
    /// </summary>
    static TimeOfDay ReadTime(object value){var t=TimeSpan.Parse(Convert.ToString(value)!,CultureInfo.InvariantCulture);return new TimeOfDay(t.Hours,t.Minutes,t.Seconds);}
    /// <summary>
    /// Rejects a job command before any database work.
    /// </summary>
    private static void Validate(SaveScheduledJobCommand x)
    {
        if(string.IsNullOrWhiteSpace(x.DisplayName)||string.IsNullOrWhiteSpace(x.OperatorName))throw new ArgumentException("Job name and operator are required.");
        // The misfire window is limited to 0 to 86,400 seconds, one day.
        if(x.MisfireWindowSeconds<0||x.MisfireWindowSeconds>86400)throw new ArgumentException("Misfire window must be 0..86400 seconds.");
        // The lookup throws for an unknown zone id; the result is discarded.
        _=TimeZoneInfo.FindSystemTimeZoneById(x.TimeZoneId);
        // Only all-accounts targets may omit the reference, and Phone targets allow the private chat
        // destination only.
        if(x.TargetKind!=ScheduledTargetKind.AllAccounts&&string.IsNullOrWhiteSpace(x.TargetReference))throw new ArgumentException("Target reference is required.");
        // This check holds whether or not the job is enabled.
        if(x.TargetKind==ScheduledTargetKind.PhoneNumber&&x.Destination!=ScheduledDestinationKind.PrivateOnly)
            throw new ArgumentException("A specific phone target supports private destination only.");
    }
    /// <summary>
    /// Checks one draft before it is stored; any failure throws and aborts the whole completion.
    /// </summary>
    private static void ValidateDraft(ScheduledOutboundDraft x)
    {
        if(string.IsNullOrWhiteSpace(x.RecipientAddress)||string.IsNullOrWhiteSpace(x.OperationCode))throw new ArgumentException("Scheduled output recipient and operation are required.");
        if(x.Template is not null)
        {
            // A template draft may not also carry an attachment.
            if(x.Attachment is not null)throw new ArgumentException("Scheduled template output cannot also contain an attachment.");
            Application.Messaging.TemplateVariablesInputValidator.ValidateAndFreeze(x.Template);
        }
        // At least one of text, attachment or template is required. Attachments over 10,485,760
        // bytes are rejected.
        if(string.IsNullOrWhiteSpace(x.MessageText)&&x.Attachment==null&&x.Template is null)throw new ArgumentException("Scheduled output text or attachment is required.");if(x.Attachment?.Content is {Length:>10485760})throw new ArgumentException("Scheduled attachment exceeds 10 MB.");
    }
    /// <summary>
    /// Pairs a command's original named SQL with every value bound to it so far, so the positional
    /// text can be rebuilt on each `Add`.
    /// </summary>
    private sealed class OdbcBindings(string sql)
    {
        public string Sql { get; } = sql;
        /// <summary>
        /// Ordinal comparison means marker names match only with exact case.
        /// </summary>
        public Dictionary<string,(DbType Type,object Value)> Values { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Binds one parameter. In named mode it simply appends a parameter. In positional mode ("?"
    /// markers), each call rebuilds the whole command text and parameter list from the original
    /// SQL. Each bound marker occurrence becomes "?" with its own parameter, in order of
    /// appearance.
    /// </summary>
    private void Add(DbCommand sqlCommand,string name,DbType type,object value)
    {
        // The dialect's marker for a probe name decides the mode; "?" selects positional binding.
        if(_dialect.Marker("Probe",0)=="?")
        {
            // The first call for a command captures its text while it still holds the named
            // markers; later calls reuse that captured text.
            var bindings=_odbcBindings.GetValue(sqlCommand,static command=>new OdbcBindings(command.CommandText));
            bindings.Values[name]=(type,value);
            // Parameters are rebuilt from scratch, because every rebuild walks the whole SQL
            // again.
            sqlCommand.Parameters.Clear();
            // The look-behind skips system names such as @@ROWCOUNT. Markers with no bound value
            // stay as they are, which keeps T-SQL locals like @due and @result intact.
            sqlCommand.CommandText=System.Text.RegularExpressions.Regex.Replace(
                bindings.Sql,@"(?<!@)@\w+",match=>
                {
                    if(!bindings.Values.TryGetValue(match.Value,out var item))return match.Value;
                    var parameter=sqlCommand.CreateParameter();
                    // Positional names follow occurrence order. A marker used twice, such as
                    // @account, gets two parameters carrying the same value.
                    parameter.ParameterName="p"+sqlCommand.Parameters.Count;
                    // `DateTime2` values are sent as text with seven fractional digits. The SQL
                    // converts them back with `CONVERT(datetime2(3),?,126)`, keeping millisecond
                    // precision.
                    parameter.DbType=item.Type==DbType.DateTime2?DbType.String:item.Type;
                    parameter.Value=item.Type==DbType.DateTime2&&item.Value is DateTime dateTime?
                        dateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffff",CultureInfo.InvariantCulture):item.Value;
                    sqlCommand.Parameters.Add(parameter);
                    return item.Type==DbType.DateTime2?"CONVERT(datetime2(3),?,126)":"?";
                });
            return;
        }
        // Named mode keeps the caller's marker name, type and value unchanged.
        var param=sqlCommand.CreateParameter();param.ParameterName=name;param.DbType=type;param.Value=value;sqlCommand.Parameters.Add(param);
    }
    /// <summary>
    /// Hashes the UTF-8 bytes of the text; the result is 32 bytes.
    /// </summary>
    private static byte[] Sha256(string value)=>Sha256(Encoding.UTF8.GetBytes(value));
    private static byte[] Sha256(byte[] value){using var sha=SHA256.Create();return sha.ComputeHash(value);}
    /// <summary>
    /// Unspecified values are relabelled as UTC without shifting the clock time; Local values are
    /// converted.
    /// </summary>
    private static DateTime EnsureUtc(DateTime x)=>x.Kind==DateTimeKind.Utc?x:x.Kind==DateTimeKind.Local?x.ToUniversalTime():DateTime.SpecifyKind(x,DateTimeKind.Utc);
}
