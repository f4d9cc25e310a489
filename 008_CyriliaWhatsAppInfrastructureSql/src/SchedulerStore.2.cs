/*
 * Stores scheduled jobs, account collections and per-run execution rows in SQL Server tables, and
 * hands due work to scheduler workers under time-limited leases. SaveJobAsync and
 * SaveCollectionAsync edit jobs and collections inside serializable transactions, with row-version
 * checks and an audit row. A worker calls ClaimDueAsync, which recovers expired leases, claims
 * retryable executions, then creates executions for due jobs and moves each job's NextRunUtc on.
 * The worker then ends its lease with CompleteAsync, which queues outbound messages under
 * idempotency keys, or with FailAsync, which schedules a backoff retry or a final failed state.
 * Every statement binds its values through Add.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Scheduling;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Holds no per-call state beyond its two dependencies. Each public method opens its own
/// connection, and where it writes, its own transaction. Callers therefore cannot join several
/// calls into one unit of work.
/// </summary>
public sealed class SchedulerStore : ISchedulerStore
{
    /// <summary>
    /// factory supplies a fresh open connection for every public call. dialect decides how Add
    /// binds parameters, and it is also passed on to the guard and template-writer helpers.
    /// </summary>
    ISqlConnectionFactory factory; ISqlCommandDialect dialect;
    public SchedulerStore(ISqlConnectionFactory factory,ISqlCommandDialect dialect)
    {this.factory=factory;this.dialect=dialect;}
    public async Task<IReadOnlyList<ScheduledJobRecord>> ReadJobsAsync(CancellationToken ct)
    {
        using DbConnection c=await factory.OpenAsync(ct).ConfigureAwait(false);
        using DbCommand cmd=c.CreateCommand();
        // Enabled jobs sort first, then by next run time, with the id as a tiebreak so rows that
        // share a time still come back in a stable order.
        cmd.CommandText="SELECT ScheduledJobId,DisplayName,TaskKind,RecurrenceKind,LocalTime,TimeZoneId,\r\n"+
            "       TargetKind,TargetReference,DestinationKind,Caption,MisfirePolicy,MisfireWindowSeconds,\r\n"+
            "       NextRunUtc,IsEnabled,LastRunUtc,LastOutcome,RowVer\r\n"+
            "FROM dbo.ScheduledJob ORDER BY IsEnabled DESC,NextRunUtc,ScheduledJobId;";
        // Reads every job row, with no paging and no filter.
        List<ScheduledJobRecord> list=[];
        using DbDataReader r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while(await r.ReadAsync(ct).ConfigureAwait(false))list.Add(ReadJob(r));
        return list;
    }
    public async Task<IReadOnlyList<ScheduledExecutionSummary>> ReadLatestExecutionsAsync(CancellationToken ct)
    {
        using DbConnection c=await factory.OpenAsync(ct).ConfigureAwait(false);
        using DbCommand cmd=c.CreateCommand();
        // The NOT EXISTS keeps only the execution whose id is highest for its job, which means one
        // row per job. A job that has never run has no execution row, so it is absent from the
        // result rather than appearing with nulls.
        cmd.CommandText="SELECT e.ScheduledJobExecutionId,e.ScheduledJobId,e.State,e.DueUtc,\r\n"+
            "       e.StartedUtc,e.CompletedUtc,e.AttemptCount,e.OutboundCount,\r\n"+
            "       e.ErrorCode,e.ErrorText,e.SkippedReason\r\n"+
            "FROM dbo.ScheduledJobExecution e\r\n"+
            "WHERE NOT EXISTS(\r\n"+
            "    SELECT 1\r\n"+
            "    FROM dbo.ScheduledJobExecution newer\r\n"+
            "    WHERE newer.ScheduledJobId=e.ScheduledJobId\r\n"+
            "      AND newer.ScheduledJobExecutionId>e.ScheduledJobExecutionId)\r\n"+
            "ORDER BY e.ScheduledJobId;";
        List<ScheduledExecutionSummary> output=[];
        using DbDataReader r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // DueUtc is taken as always present, while the start and completion times and the error
        // fields may be null. ReadUtc tags each time value as UTC.
        while(await r.ReadAsync(ct).ConfigureAwait(false))
            output.Add(new(
                Convert.ToInt64(r["ScheduledJobExecutionId"]),
                Convert.ToInt64(r["ScheduledJobId"]),
                (ScheduledExecutionState)Convert.ToByte(r["State"]),
                ReadUtc(r["DueUtc"])!.Value,
                ReadUtc(r["StartedUtc"]),
                ReadUtc(r["CompletedUtc"]),
                Convert.ToInt32(r["AttemptCount"]),
                Convert.ToInt32(r["OutboundCount"]),
                r["ErrorCode"] is DBNull? null:Convert.ToString(r["ErrorCode"]),
                r["ErrorText"] is DBNull? null:Convert.ToString(r["ErrorText"]),
                r["SkippedReason"] is DBNull? null:Convert.ToString(r["SkippedReason"])));
        return output;
    }
    public async Task<IReadOnlyList<SchedulerAccountCollectionRecord>> ReadCollectionsAsync(CancellationToken ct)
    {
        using DbConnection c=await factory.OpenAsync(ct).ConfigureAwait(false);
        using DbCommand cmd=c.CreateCommand();
        // The LEFT JOIN gives one row per member. A collection with no members still yields one
        // row, in which NotificationAccountId is null.
        cmd.CommandText="SELECT c.SchedulerAccountCollectionId,c.DisplayName,c.IsEnabled,c.RowVer,\r\n"+
            "       m.NotificationAccountId\r\n"+
            "FROM dbo.SchedulerAccountCollection c\r\n"+
            "LEFT JOIN dbo.SchedulerAccountCollectionMember m ON m.SchedulerAccountCollectionId=c.SchedulerAccountCollectionId\r\n"+
            "ORDER BY c.DisplayName,c.SchedulerAccountCollectionId,m.NotificationAccountId;";
        // Groups the joined rows by collection id. The Members list is a reference, so rows after
        // the first add to the same list, and only the first row for an id actually stores a new
        // tuple.
        Dictionary<long,(string Name,bool Enabled,byte[] Row,List<long> Members)> rows=[];
        using DbDataReader r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while(await r.ReadAsync(ct).ConfigureAwait(false))
        {
            long id=Convert.ToInt64(r["SchedulerAccountCollectionId"]);
            // Name, flag and row version are taken from the first row seen for each collection.
            // Later rows for that id repeat the same values.
            if(!rows.TryGetValue(id,out var item))item=(Convert.ToString(r["DisplayName"])??"",Convert.ToBoolean(r["IsEnabled"]),(byte[])r["RowVer"],[]);
            // The null member row of an empty collection adds nothing, so that collection ends up
            // with an empty member list.
            if(r["NotificationAccountId"] is not DBNull)item.Members.Add(Convert.ToInt64(r["NotificationAccountId"]));
            rows[id]=item;
        }
        return rows.Select(x=>new SchedulerAccountCollectionRecord(x.Key,x.Value.Name,x.Value.Enabled,x.Value.Members,x.Value.Row)).ToArray();
    }
    public async Task<IReadOnlyList<SchedulerTargetOption>> ReadAccountTargetsAsync(CancellationToken ct)
    {
        using DbConnection c=await factory.OpenAsync(ct).ConfigureAwait(false);
        using DbCommand cmd=c.CreateCommand();
        // Only enabled accounts are listed. ISNULL turns a missing number or name into an empty
        // string, so the positional reads below never see DBNull.
        cmd.CommandText="SELECT NotificationAccountId,ISNULL(AccountNumber,N''),ISNULL(AccountName,N'') FROM dbo.NotificationAccount WHERE IsEnabled=1 ORDER BY AccountName,AccountNumber;";
        List<SchedulerTargetOption> list=[];
        using DbDataReader r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while(await r.ReadAsync(ct).ConfigureAwait(false))list.Add(new(Convert.ToInt64(r[0]),Convert.ToString(r[1])??"",Convert.ToString(r[2])??""));
        return list;
    }
    /// <summary>
    /// Creates a job when ScheduledJobId is null and otherwise updates it with an optimistic
    /// row-version check. Either way the job and its audit row are written in one serializable
    /// transaction.
    /// </summary>
    public async Task<SchedulerMutationResult> SaveJobAsync(SaveScheduledJobCommand x,CancellationToken ct)
    {
        // Validation runs before any connection is opened, so bad input throws without touching
        // the database.
        Validate(x);
        // The definition exists only so the next occurrence can be computed. A new job uses id 0
        // here, because its real id is not known until after the insert.
        var definition=new ScheduleDefinition(x.ScheduledJobId??0,x.Task,x.Recurrence,x.LocalTime,x.TimeZoneId.Trim(),
            x.TargetKind,x.TargetReference?.Trim(),x.Destination,x.Caption?.Trim(),x.MisfirePolicy,TimeSpan.FromSeconds(x.MisfireWindowSeconds),x.IsEnabled);
        // A disabled job gets a null NextRunUtc. ReadDueForUpdateAsync requires IsEnabled=1 and
        // NextRunUtc<=now, so a disabled job is never picked up, and enabling it later computes a
        // fresh time from now.
        DateTime? next=x.IsEnabled?SchedulerRecurrenceCalculator.NextOccurrence(definition,DateTime.UtcNow).DueUtc:null;
        using DbConnection c=await factory.OpenAsync(ct).ConfigureAwait(false);
        using DbTransaction tx=c.BeginTransaction(IsolationLevel.Serializable);
        long id;
        if(!x.ScheduledJobId.HasValue)
        {
            using DbCommand cmd=c.CreateCommand();
            cmd.Transaction=tx;
            cmd.CommandText="INSERT dbo.ScheduledJob(DisplayName,TaskKind,RecurrenceKind,LocalTime,TimeZoneId,TargetKind,TargetReference,\r\n"+
                "  DestinationKind,Caption,MisfirePolicy,MisfireWindowSeconds,NextRunUtc,IsEnabled,CreatedUtc,UpdatedUtc,CreatedBy)\r\n"+
                "VALUES(@name,@task,@recurrence,@time,@zone,@target,@reference,@destination,@caption,@misfire,@window,@next,@enabled,SYSUTCDATETIME(),SYSUTCDATETIME(),@operator);\r\n"+
                "SELECT CAST(SCOPE_IDENTITY() AS bigint);";
            // SCOPE_IDENTITY in the same batch returns the id of this insert, not one made by
            // another session.
            AddJobValues(cmd,x,next);Add(cmd,"@operator",DbType.String,x.OperatorName.Trim());id=Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
        }
        else
        {
            // An update without a row version is rejected, so an edit can never bypass the
            // concurrency check.
            var rv=x.ExpectedRowVersion;if(rv is not {Length:>0})throw new ArgumentException("Expected row version is required.");
            using DbCommand cmd=c.CreateCommand();
            cmd.Transaction=tx;
            // The WHERE on both id and RowVer matches no row if someone else saved first or the
            // job was deleted. The trailing SELECT @@ROWCOUNT turns that into the scalar result.
            cmd.CommandText="UPDATE dbo.ScheduledJob SET DisplayName=@name,TaskKind=@task,RecurrenceKind=@recurrence,LocalTime=@time,\r\n"+
                "  TimeZoneId=@zone,TargetKind=@target,TargetReference=@reference,DestinationKind=@destination,Caption=@caption,\r\n"+
                "  MisfirePolicy=@misfire,MisfireWindowSeconds=@window,NextRunUtc=@next,IsEnabled=@enabled,UpdatedUtc=SYSUTCDATETIME()\r\n"+
                "WHERE ScheduledJobId=@id AND RowVer=@rowversion;\r\nSELECT @@ROWCOUNT;";
            AddJobValues(cmd,x,next);Add(cmd,"@id",DbType.Int64,x.ScheduledJobId.Value);Add(cmd,"@rowversion",DbType.Binary,x.ExpectedRowVersion);
            // Both a stale row version and a missing job come back as the same non-success result
            // with the conflict flag set and the code CONCURRENCY_CONFLICT, and the transaction is
            // rolled back.
            if(Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false))!=1)
            {tx.Rollback();return new(false,true,x.ScheduledJobId,null,"CONCURRENCY_CONFLICT");}
            id=x.ScheduledJobId.Value;
        }
        // The new row version is read inside the same transaction, so the caller gets exactly the
        // version its next update must send.
        var rowVersion=await ReadRowVersionAsync(c,tx,"dbo.ScheduledJob","ScheduledJobId",id,ct).ConfigureAwait(false);
        // Whether the command carried an id, not the branch taken, picks the Created or Updated
        // event name. The metadata records the enum values as bytes.
        await InsertAuditAsync(c,tx,x.ScheduledJobId==null?"ScheduledJobCreated":"ScheduledJobUpdated","ScheduledJob",id,x.OperatorName,
            $"Enabled={x.IsEnabled};Task={(byte)x.Task};Recurrence={(byte)x.Recurrence}",ct).ConfigureAwait(false);
        tx.Commit();return new(true,false,id,rowVersion,null);
    }
    public async Task<SchedulerMutationResult> SaveCollectionAsync(SaveSchedulerAccountCollectionCommand x,CancellationToken ct)
    {
        // Whitespace-only names are rejected too. The name itself is stored trimmed.
        if(string.IsNullOrWhiteSpace(x.DisplayName)||string.IsNullOrWhiteSpace(x.OperatorName))throw new ArgumentException("Collection name and operator are required.");
        // Ids of zero or below are dropped and duplicates collapsed. For example, [5, 5, 0, 7]
        // becomes [5, 7].
        var members=x.NotificationAccountIds.Where(i=>i>0).Distinct().ToArray();
        // This check runs after filtering, so a request holding only invalid ids, such as [0, -1],
        // throws here.
        if(members.Length==0)throw new ArgumentException("At least one account is required.");
        using DbConnection c=await factory.OpenAsync(ct).ConfigureAwait(false);
        using DbTransaction tx=c.BeginTransaction(IsolationLevel.Serializable);
        long id;
        if(!x.SchedulerAccountCollectionId.HasValue)
        {
            using DbCommand cmd=c.CreateCommand();
            cmd.Transaction=tx;
            cmd.CommandText="INSERT dbo.SchedulerAccountCollection(DisplayName,IsEnabled,CreatedUtc,UpdatedUtc) VALUES(@name,@enabled,SYSUTCDATETIME(),SYSUTCDATETIME());SELECT CAST(SCOPE_IDENTITY() AS bigint);";
            Add(cmd,"@name",DbType.String,x.DisplayName.Trim());Add(cmd,"@enabled",DbType.Boolean,x.IsEnabled);
            id=Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
        }
        else
        {
            // As with jobs, an update requires the caller's last row version.
            var expected=x.ExpectedRowVersion;if(expected is not {Length:>0})throw new ArgumentException("Expected row version is required.");
            using DbCommand cmd=c.CreateCommand();
            cmd.Transaction=tx;
            // The collection row is updated first, so a version conflict stops the method before
            // any member row is touched.
            cmd.CommandText="UPDATE dbo.SchedulerAccountCollection SET DisplayName=@name,IsEnabled=@enabled,UpdatedUtc=SYSUTCDATETIME() WHERE SchedulerAccountCollectionId=@id AND RowVer=@rv;SELECT @@ROWCOUNT;";
            Add(cmd,"@name",DbType.String,x.DisplayName.Trim());Add(cmd,"@enabled",DbType.Boolean,x.IsEnabled);
            Add(cmd,"@id",DbType.Int64,x.SchedulerAccountCollectionId.Value);Add(cmd,"@rv",DbType.Binary,x.ExpectedRowVersion);
            if(Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false))!=1)
            {tx.Rollback();return new(false,true,x.SchedulerAccountCollectionId,null,"CONCURRENCY_CONFLICT");}
            id=x.SchedulerAccountCollectionId.Value;
            using DbCommand del=c.CreateCommand();
            del.Transaction=tx;
            // Membership is replaced, not merged. All current members are deleted and the filtered
            // list is inserted below, all in the same transaction.
            del.CommandText="DELETE dbo.SchedulerAccountCollectionMember WHERE SchedulerAccountCollectionId=@id;";
            Add(del,"@id",DbType.Int64,id);
            await del.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        foreach(long account in members)
        {
            using DbCommand cmd=c.CreateCommand();
            cmd.Transaction=tx;
            // INSERT ... SELECT ... WHERE EXISTS silently skips an account that does not exist or
            // has DeletedUtc set. The stored member count can therefore be lower than
            // members.Length.
            cmd.CommandText="INSERT dbo.SchedulerAccountCollectionMember(SchedulerAccountCollectionId,NotificationAccountId,CreatedUtc) SELECT @collection,@account,SYSUTCDATETIME() WHERE EXISTS(SELECT 1 FROM dbo.NotificationAccount WHERE NotificationAccountId=@account AND DeletedUtc IS NULL);";
            Add(cmd,"@collection",DbType.Int64,id);Add(cmd,"@account",DbType.Int64,account);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        // The row version is re-read after the member writes. Only the collection row's own update
        // changes it.
        var rv=await ReadRowVersionAsync(c,tx,"dbo.SchedulerAccountCollection","SchedulerAccountCollectionId",id,ct).ConfigureAwait(false);
        // The audit count is the number of ids requested after filtering, not the number of member
        // rows actually inserted.
        await InsertAuditAsync(c,tx,x.SchedulerAccountCollectionId==null?"SchedulerCollectionCreated":"SchedulerCollectionUpdated","SchedulerAccountCollection",
            id,x.OperatorName,$"Members={members.Length};Enabled={x.IsEnabled}",ct).ConfigureAwait(false);
        tx.Commit();return new(true,false,id,rv,null);
    }

    /// <summary>
    /// Claims up to batchSize executions in one ReadCommitted transaction. The order is recover
    /// expired leases, claim retries, then fill the rest of the batch from due jobs. Locking hints
    /// rather than the isolation level keep concurrent workers from claiming the same rows.
    /// </summary>
    public async Task<IReadOnlyList<ClaimedScheduledExecution>> ClaimDueAsync(string owner,DateTime nowUtc,TimeSpan leaseDuration,int batchSize,CancellationToken ct)
    {
        // The batch must be between 1 and 100, the owner must be non-blank and the lease must be
        // positive, or the call throws before connecting.
        if(string.IsNullOrWhiteSpace(owner)||leaseDuration<=TimeSpan.Zero||batchSize is<1 or>100)throw new ArgumentException("Invalid scheduler claim request.");
        // A Local time is converted and an Unspecified one is taken as UTC, so every comparison
        // below is in UTC.
        nowUtc=EnsureUtc(nowUtc);
        using DbConnection c=await factory.OpenAsync(ct).ConfigureAwait(false);
        using DbTransaction tx=c.BeginTransaction(IsolationLevel.ReadCommitted);
        using(DbCommand recovery=c.CreateCommand())
        {
            recovery.Transaction=tx;
            // A row still in state 1 or 2 whose lease ran out is reset to state 4, the state
            // ClaimRetryExecutionsAsync reads. AvailableUtc is set to 1 ms before now so that
            // condition AvailableUtc<=@now already holds in this same call.
            recovery.CommandText="UPDATE dbo.ScheduledJobExecution SET State=4,AvailableUtc=DATEADD(millisecond,-1,@now),LeaseOwner=NULL,LeaseToken=NULL,LeaseExpiresUtc=NULL,ErrorCode=N'LEASE_EXPIRED',ErrorText=N'Execution lease expired and was recovered.' WHERE State IN(1,2) AND LeaseExpiresUtc<@now;";
            Add(recovery,"@now",DbType.DateTime2,nowUtc);await recovery.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        // Retries are claimed first and may use the whole batch. For example, batchSize 10 with 10
        // retries leaves 0, and TOP (0) then returns no due jobs.
        List<ClaimedScheduledExecution> result=await ClaimRetryExecutionsAsync(c,tx,owner,nowUtc,leaseDuration,batchSize,ct).ConfigureAwait(false);
        var due=await ReadDueForUpdateAsync(c,tx,nowUtc,batchSize-result.Count,ct).ConfigureAwait(false);
        foreach(var job in due)
        {
            // The next occurrence is counted from the due time, not from now. Running
            // job.NextRunUtc!.Value relies on the due query only returning rows where
            // NextRunUtc<=@now, which excludes nulls.
            DateTime dueUtc=job.NextRunUtc!.Value,next=SchedulerRecurrenceCalculator.NextOccurrence(job.ToDefinition(),dueUtc).DueUtc;
            // When the misfire policy says a late run may not go ahead, a skipped execution is
            // recorded and the job is moved on, but nothing is claimed.
            if(!SchedulerRecurrenceCalculator.IsMisfireRunnable(job.ToDefinition(),dueUtc,nowUtc))
            {
                await RegisterSkippedAsync(c,tx,job,dueUtc,next,ct).ConfigureAwait(false);
                continue;
            }
            // Returns the existing execution for this job and due time if there is one, so a
            // retried claim never creates a second row for the same occurrence.
            long execution=await EnsureExecutionAsync(c,tx,job,dueUtc,ct).ConfigureAwait(false);
            var token=Guid.NewGuid();
            using(DbCommand cmd=c.CreateCommand())
            {
                cmd.Transaction=tx;
                // The claim applies only to a row in state 0 or 4 that is already available.
                // COALESCE keeps the first StartedUtc across attempts, and AttemptCount grows by
                // one for each claim.
                cmd.CommandText="UPDATE dbo.ScheduledJobExecution SET State=1,LeaseOwner=@owner,LeaseToken=@token,LeaseExpiresUtc=@expires,StartedUtc=COALESCE(StartedUtc,@now),AttemptCount=AttemptCount+1 WHERE ScheduledJobExecutionId=@id AND State IN(0,4) AND AvailableUtc<=@now;SELECT @@ROWCOUNT;";
                Add(cmd,"@owner",DbType.String,owner.Trim());Add(cmd,"@token",DbType.Guid,token);Add(cmd,"@expires",DbType.DateTime2,nowUtc.Add(leaseDuration));Add(cmd,"@now",DbType.DateTime2,nowUtc);Add(cmd,"@id",DbType.Int64,execution);
                bool claimed=Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false))==1;
                // The job is advanced even when the claim matched no row. An occurrence whose
                // execution is already in another state is therefore not retried from here, and
                // the job moves to its next time.
                await AdvanceJobAsync(c,tx,job.ScheduledJobId,dueUtc,next,ct).ConfigureAwait(false);
                // The business date is the due time's calendar date in the job's zone. For
                // example, 21:30 UTC in a zone at UTC+3 is 00:30 local, so the date is the next
                // day.
                if(claimed)result.Add(new(execution,job,dueUtc,BusinessDate.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(dueUtc,TimeZoneInfo.FindSystemTimeZoneById(job.TimeZoneId))),token,await ReadAttemptAsync(c,tx,execution,ct).ConfigureAwait(false)));
            }
        }
        tx.Commit();return result;
    }
    /// <summary>
    /// Inserts one outbound message per draft and marks the execution completed, all in one
    /// transaction. The whole call fails if the lease is no longer held.
    /// </summary>
    public async Task CompleteAsync(ClaimedScheduledExecution execution,IReadOnlyList<ScheduledOutboundDraft> messages,CancellationToken ct)
    {
        using DbConnection c=await factory.OpenAsync(ct).ConfigureAwait(false);
        using DbTransaction tx=c.BeginTransaction(IsolationLevel.Serializable);
        // The lease row is locked with UPDLOCK,HOLDLOCK until commit, so a concurrent
        // ClaimDueAsync cannot recover it part-way through.
        await RequireLeaseAsync(c,tx,execution,ct).ConfigureAwait(false);
        int queued=0;
        for(int i=0;i<messages.Count;i++)
        {
            var message=messages[i];ValidateDraft(message);
            // The key depends on the execution id and the draft's index, so calling again with the
            // same list makes the same keys. Reordering the drafts changes them.
            var key=Sha256($"Scheduled|{execution.ScheduledJobExecutionId}|{i}|{(byte)message.RecipientType}|{message.RecipientAddress.Trim()}|{message.OperationCode}");
            // The account availability check is skipped for a message that already exists, so a
            // repeated completion still succeeds after its account became unavailable.
            if(!await AccountDeletionGuard.MessageExistsAsync(c,tx,dialect,key,ct).ConfigureAwait(false))await AccountDeletionGuard.RequireAvailableAsync(c,tx,dialect,message.NotificationAccountId,ct).ConfigureAwait(false);
            using DbCommand cmd=c.CreateCommand();
            cmd.Transaction=tx;
            // Inside the locked IF NOT EXISTS, a message whose key is already stored is not
            // inserted again, and the batch returns NULL in place of a new id.
            cmd.CommandText="IF NOT EXISTS(SELECT 1 FROM dbo.OutboundMessage WITH(UPDLOCK,HOLDLOCK) WHERE OutgoingIdempotencyKey=@key)\r\n"+
                "BEGIN\r\n INSERT dbo.OutboundMessage(BusinessEventId,NotificationAccountId,MessageTemplateVersionId,RecipientType,RecipientAddress,MessageText,State,OutgoingIdempotencyKey,AvailableUtc,AttemptCount,CreatedUtc,RoutingOperationCode,RoutingBranchReference,SourceKind,ScheduledJobExecutionId)\r\n"+
                " VALUES(NULL,@account,NULL,@type,@recipient,@text,0,@key,SYSUTCDATETIME(),0,SYSUTCDATETIME(),@operation,@branch,2,@execution);\r\n"+
                " SELECT CAST(SCOPE_IDENTITY() AS bigint);\r\nEND ELSE SELECT CAST(NULL AS bigint);";
            Add(cmd,"@key",DbType.Binary,key);Add(cmd,"@account",DbType.Int64,message.NotificationAccountId??(object)DBNull.Value);Add(cmd,"@type",DbType.Byte,(byte)message.RecipientType);Add(cmd,"@recipient",DbType.String,message.RecipientAddress.Trim());Add(cmd,"@text",DbType.String,message.MessageText??(object)DBNull.Value);Add(cmd,"@operation",DbType.String,message.OperationCode.Trim());Add(cmd,"@branch",DbType.String,message.RoutingBranchReference??(object)DBNull.Value);Add(cmd,"@execution",DbType.Int64,execution.ScheduledJobExecutionId);
            // Only newly inserted messages count toward queued. A duplicate also skips the
            // template and attachment inserts, so its child rows are not written twice.
            object? v=await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);if(v==null||v is DBNull)continue;queued++;
            if(message.Template!=null)await OutboundTemplateRequestWriter.InsertAsync(c,tx,dialect,Convert.ToInt64(v),message.Template,ct).ConfigureAwait(false);
            if(message.Attachment!=null)await InsertAttachmentAsync(c,tx,Convert.ToInt64(v),message.Attachment,ct).ConfigureAwait(false);
        }
        using(DbCommand cmd=c.CreateCommand())
        {
            cmd.Transaction=tx;
            // Matching on LeaseToken as well as the id means the completion applies only if this
            // worker still owns the execution. Clearing the lease fields releases it.
            cmd.CommandText="UPDATE dbo.ScheduledJobExecution SET State=3,CompletedUtc=SYSUTCDATETIME(),OutboundCount=@count,LeaseOwner=NULL,LeaseToken=NULL,LeaseExpiresUtc=NULL,ErrorCode=NULL,ErrorText=NULL WHERE ScheduledJobExecutionId=@id AND LeaseToken=@token;SELECT @@ROWCOUNT;";
            Add(cmd,"@count",DbType.Int32,queued);Add(cmd,"@id",DbType.Int64,execution.ScheduledJobExecutionId);Add(cmd,"@token",DbType.Guid,execution.LeaseToken);
            // Throwing here leaves the transaction uncommitted. Disposing it then discards the
            // message inserts above.
            if(Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false))!=1)throw new InvalidOperationException("Scheduler execution lease was lost during completion.");
        }
        // The job's last outcome records how many messages were newly queued, for example
        // "Completed:3".
        using(DbCommand job=c.CreateCommand()){job.Transaction=tx;job.CommandText="UPDATE dbo.ScheduledJob SET LastRunUtc=SYSUTCDATETIME(),LastOutcome=@outcome,UpdatedUtc=SYSUTCDATETIME() WHERE ScheduledJobId=@id;";Add(job,"@outcome",DbType.String,$"Completed:{queued}");Add(job,"@id",DbType.Int64,execution.Job.ScheduledJobId);await job.ExecuteNonQueryAsync(ct).ConfigureAwait(false);}
        tx.Commit();
    }
    public async Task FailAsync(ClaimedScheduledExecution execution,string? code,string? text,int maxAttempts,DateTime nowUtc,CancellationToken ct)
    {
        // A maxAttempts of 0 or below counts as 1, so the first failure is already final. With
        // maxAttempts 3, attempt 3 is final and attempts 1 and 2 get a retry.
        bool dead=execution.AttemptNo>=Math.Max(1,maxAttempts);
        // The delay is 5 seconds times 2 to the attempt number, capped at 900 seconds. Attempt 1
        // waits 10 s and attempt 3 waits 40 s, while attempt 8 would give 1280 s and so waits 900
        // s.
        TimeSpan delay=TimeSpan.FromSeconds(Math.Min(900,Math.Pow(2,Math.Min(10,execution.AttemptNo))*5));
        using DbConnection c=await factory.OpenAsync(ct).ConfigureAwait(false);
        using DbTransaction tx=c.BeginTransaction(IsolationLevel.Serializable);
        using(DbCommand cmd=c.CreateCommand())
        {
            cmd.Transaction=tx;
            // For state 5 the row gets a completion time. For state 4 CompletedUtc is cleared and
            // AvailableUtc sets when ClaimRetryExecutionsAsync may take the row again.
            cmd.CommandText="UPDATE dbo.ScheduledJobExecution SET State=@state,AvailableUtc=@available,CompletedUtc=CASE WHEN @state=5 THEN SYSUTCDATETIME() ELSE NULL END,ErrorCode=@code,ErrorText=@text,LeaseOwner=NULL,LeaseToken=NULL,LeaseExpiresUtc=NULL WHERE ScheduledJobExecutionId=@id AND LeaseToken=@token;SELECT @@ROWCOUNT;";
            // A null code becomes SCHEDULE_FAILED. The code is cut to 100 characters and the text
            // to 500, and a null text is stored as an empty string.
            Add(cmd,"@state",DbType.Byte,dead?(byte)5:(byte)4);Add(cmd,"@available",DbType.DateTime2,EnsureUtc(nowUtc).Add(delay));Add(cmd,"@code",DbType.String,(code??"SCHEDULE_FAILED")[..Math.Min((code??"SCHEDULE_FAILED").Length,100)]);Add(cmd,"@text",DbType.String,(text??"")[..Math.Min(text?.Length??0,500)]);Add(cmd,"@id",DbType.Int64,execution.ScheduledJobExecutionId);Add(cmd,"@token",DbType.Guid,execution.LeaseToken);
            // If the lease token no longer matches, the failure is not recorded and the job row
            // below is left untouched.
            if(Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false))!=1)throw new InvalidOperationException("Scheduler execution lease was lost during failure completion.");
        }
        using DbCommand job=c.CreateCommand();job.Transaction=tx;job.CommandText="UPDATE dbo.ScheduledJob SET LastRunUtc=SYSUTCDATETIME(),LastOutcome=@outcome,UpdatedUtc=SYSUTCDATETIME() WHERE ScheduledJobId=@id;";Add(job,"@outcome",DbType.String,dead?"DeadLetter":"RetryScheduled");Add(job,"@id",DbType.Int64,execution.Job.ScheduledJobId);await job.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        tx.Commit();
    }
    /// <summary>
    /// UPDLOCK with READPAST skips job rows another claimer has locked, so two workers can take
    /// different due jobs at once. The locks last until ClaimDueAsync commits.
    /// </summary>
    async Task<List<ScheduledJobRecord>> ReadDueForUpdateAsync(DbConnection c,DbTransaction tx,DateTime now,int batch,CancellationToken ct)
    {
        using DbCommand cmd=c.CreateCommand();cmd.Transaction=tx;
        // batch is an int, so putting it straight into the TOP clause cannot inject text.
        cmd.CommandText=$"SELECT TOP ({batch}) ScheduledJobId,DisplayName,TaskKind,RecurrenceKind,LocalTime,TimeZoneId,TargetKind,TargetReference,DestinationKind,Caption,MisfirePolicy,MisfireWindowSeconds,NextRunUtc,IsEnabled,LastRunUtc,LastOutcome,RowVer FROM dbo.ScheduledJob WITH(UPDLOCK,READPAST,ROWLOCK) WHERE IsEnabled=1 AND NextRunUtc<=@now ORDER BY NextRunUtc,ScheduledJobId;";
        Add(cmd,"@now",DbType.DateTime2,now);List<ScheduledJobRecord> list=[];using DbDataReader r=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);while(await r.ReadAsync(ct).ConfigureAwait(false))list.Add(ReadJob(r));return list;
    }
    /// <summary>
    /// Claims executions a previous failure or lease recovery put in state 4, oldest availability
    /// first, up to batch rows.
    /// </summary>
    async Task<List<ClaimedScheduledExecution>> ClaimRetryExecutionsAsync(DbConnection c,DbTransaction tx,string owner,DateTime now,TimeSpan leaseDuration,int batch,CancellationToken ct)
    {
        if(batch<=0)return[];
        using DbCommand read=c.CreateCommand();read.Transaction=tx;
        read.CommandText=$"SELECT TOP ({batch}) e.ScheduledJobExecutionId,e.DueUtc,e.BusinessDate,\r\n"+
            "       j.ScheduledJobId,j.DisplayName,j.TaskKind,j.RecurrenceKind,j.LocalTime,j.TimeZoneId,\r\n"+
            "       j.TargetKind,j.TargetReference,j.DestinationKind,j.Caption,j.MisfirePolicy,j.MisfireWindowSeconds,\r\n"+
            "       j.NextRunUtc,j.IsEnabled,j.LastRunUtc,j.LastOutcome,j.RowVer\r\n"+
            "FROM dbo.ScheduledJobExecution e WITH(UPDLOCK,READPAST,ROWLOCK)\r\n"+
            "INNER JOIN dbo.ScheduledJob j ON j.ScheduledJobId=e.ScheduledJobId\r\n"+
            "WHERE e.State=4 AND e.AvailableUtc<=@now\r\n"+
            "ORDER BY e.AvailableUtc,e.ScheduledJobExecutionId;";
        Add(read,"@now",DbType.DateTime2,now);
        var candidates=new List<(long Id,DateTime Due,BusinessDate Date,ScheduledJobRecord Job)>();
        // All candidates are read, and the reader is closed, before any claim update runs on the
        // same connection.
        using(var r=await read.ExecuteReaderAsync(ct).ConfigureAwait(false))
            while(await r.ReadAsync(ct).ConfigureAwait(false))
                candidates.Add((Convert.ToInt64(r["ScheduledJobExecutionId"]),DateTime.SpecifyKind(Convert.ToDateTime(r["DueUtc"]),DateTimeKind.Utc),BusinessDate.FromDateTime(Convert.ToDateTime(r["BusinessDate"])),ReadJob(r)));
        var result=new List<ClaimedScheduledExecution>();
        foreach(var x in candidates)
        {
            var token=Guid.NewGuid();
            using DbCommand claim=c.CreateCommand();
            claim.Transaction=tx;
            // The state and time are checked again at update time, so a row that changed after the
            // read is simply not claimed. StartedUtc is left as the first attempt set it.
            claim.CommandText="UPDATE dbo.ScheduledJobExecution SET State=1,LeaseOwner=@owner,LeaseToken=@token,LeaseExpiresUtc=@expires,AttemptCount=AttemptCount+1 WHERE ScheduledJobExecutionId=@id AND State=4 AND AvailableUtc<=@now;SELECT @@ROWCOUNT;";
            Add(claim,"@owner",DbType.String,owner.Trim());Add(claim,"@token",DbType.Guid,token);Add(claim,"@expires",DbType.DateTime2,now.Add(leaseDuration));Add(claim,"@id",DbType.Int64,x.Id);Add(claim,"@now",DbType.DateTime2,now);
            // The attempt number is read back after the increment, so a first retry after one
            // failed attempt reports 2.
            if(Convert.ToInt32(await claim.ExecuteScalarAsync(ct).ConfigureAwait(false))==1)
                result.Add(new(x.Id,x.Job,x.Due,x.Date,token,await ReadAttemptAsync(c,tx,x.Id,ct).ConfigureAwait(false)));
        }
        return result;
    }
    /// <summary>
    /// Insert-if-absent keyed on job and due time. UPDLOCK,HOLDLOCK on the existence check stops
    /// two transactions from both inserting the same occurrence. The trailing SELECT returns the id
    /// whether the row was new or already there.
    /// </summary>
    async Task<long> EnsureExecutionAsync(DbConnection c,DbTransaction tx,ScheduledJobRecord job,DateTime due,CancellationToken ct)
    {
        using DbCommand cmd=c.CreateCommand();cmd.Transaction=tx;
        cmd.CommandText="IF NOT EXISTS(SELECT 1 FROM dbo.ScheduledJobExecution WITH(UPDLOCK,HOLDLOCK) WHERE ScheduledJobId=@job AND DueUtc=@due) INSERT dbo.ScheduledJobExecution(ScheduledJobId,DueUtc,BusinessDate,State,AvailableUtc,AttemptCount,OutboundCount,CreatedUtc) VALUES(@job,@due,@date,0,@due,0,0,SYSUTCDATETIME());SELECT ScheduledJobExecutionId FROM dbo.ScheduledJobExecution WHERE ScheduledJobId=@job AND DueUtc=@due;";
        // A new execution starts in state 0 and becomes available at its due time. Its business
        // date is computed as in ClaimDueAsync and stored as a date with no time part.
        Add(cmd,"@job",DbType.Int64,job.ScheduledJobId);Add(cmd,"@due",DbType.DateTime2,due);Add(cmd,"@date",DbType.Date,BusinessDate.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(due,TimeZoneInfo.FindSystemTimeZoneById(job.TimeZoneId))).ToDateTime(TimeOfDay.MinValue,DateTimeKind.Unspecified));
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
    }
    /// <summary>
    /// Records a misfire skip as an execution in state 6 with a reason and a completion time,
    /// unless some execution for that occurrence already exists. It then advances the job and
    /// stores the skip as its last outcome.
    /// </summary>
    async Task RegisterSkippedAsync(DbConnection c,DbTransaction tx,ScheduledJobRecord job,DateTime due,DateTime next,CancellationToken ct)
    {
        using DbCommand cmd=c.CreateCommand();cmd.Transaction=tx;
        cmd.CommandText="IF NOT EXISTS(SELECT 1 FROM dbo.ScheduledJobExecution WHERE ScheduledJobId=@job AND DueUtc=@due) INSERT dbo.ScheduledJobExecution(ScheduledJobId,DueUtc,BusinessDate,State,AvailableUtc,AttemptCount,OutboundCount,SkippedReason,CompletedUtc,CreatedUtc) VALUES(@job,@due,@date,6,@due,0,0,N'MISFIRE_POLICY_SKIP',SYSUTCDATETIME(),SYSUTCDATETIME());";
        Add(cmd,"@job",DbType.Int64,job.ScheduledJobId);Add(cmd,"@due",DbType.DateTime2,due);Add(cmd,"@date",DbType.Date,BusinessDate.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(due,TimeZoneInfo.FindSystemTimeZoneById(job.TimeZoneId))).ToDateTime(TimeOfDay.MinValue,DateTimeKind.Unspecified));
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);await AdvanceJobAsync(c,tx,job.ScheduledJobId,due,next,ct).ConfigureAwait(false);
        using DbCommand update=c.CreateCommand();update.Transaction=tx;update.CommandText="UPDATE dbo.ScheduledJob SET LastRunUtc=SYSUTCDATETIME(),LastOutcome=N'Skipped:MISFIRE_POLICY_SKIP',UpdatedUtc=SYSUTCDATETIME() WHERE ScheduledJobId=@id;";Add(update,"@id",DbType.Int64,job.ScheduledJobId);await update.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
    /// <summary>
    /// NextRunUtc moves on only if it still equals the due time just processed. If it has changed
    /// meanwhile, the row is left as it is.
    /// </summary>
    async Task AdvanceJobAsync(DbConnection c,DbTransaction tx,long id,DateTime due,DateTime next,CancellationToken ct)
    {using DbCommand cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="UPDATE dbo.ScheduledJob SET NextRunUtc=@next,UpdatedUtc=SYSUTCDATETIME() WHERE ScheduledJobId=@id AND NextRunUtc=@due;";Add(cmd,"@next",DbType.DateTime2,next);Add(cmd,"@id",DbType.Int64,id);Add(cmd,"@due",DbType.DateTime2,due);await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);}
    /// <summary>
    /// Returns AttemptCount as it stands inside the current transaction, so it includes the
    /// increment made just before.
    /// </summary>
    async Task<int> ReadAttemptAsync(DbConnection c,DbTransaction tx,long id,CancellationToken ct){using DbCommand cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT AttemptCount FROM dbo.ScheduledJobExecution WHERE ScheduledJobExecutionId=@id;";Add(cmd,"@id",DbType.Int64,id);return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));}
    /// <summary>
    /// The lease is valid only when the token matches, the state is 1 or 2 and the expiry is still
    /// in the future by the database clock, not the caller's.
    /// </summary>
    async Task RequireLeaseAsync(DbConnection c,DbTransaction tx,ClaimedScheduledExecution x,CancellationToken ct){using DbCommand cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="SELECT COUNT(*) FROM dbo.ScheduledJobExecution WITH(UPDLOCK,HOLDLOCK) WHERE ScheduledJobExecutionId=@id AND LeaseToken=@token AND State IN(1,2) AND LeaseExpiresUtc>SYSUTCDATETIME();";Add(cmd,"@id",DbType.Int64,x.ScheduledJobExecutionId);Add(cmd,"@token",DbType.Guid,x.LeaseToken);if(Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false))!=1)throw new InvalidOperationException("Scheduler execution lease is no longer valid.");}
    /// <summary>
    /// The stored content hash is the SHA-256 of the exact bytes written. RenderFormat is always
    /// written as 0 here.
    /// </summary>
    async Task InsertAttachmentAsync(DbConnection c,DbTransaction tx,long messageId,ScheduledOutboundAttachment x,CancellationToken ct)
    {using DbCommand cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT dbo.OutboundAttachment(OutboundMessageId,DocumentTemplateVersionId,FileName,ContentType,RenderFormat,RenderedBytes,ContentHash,CreatedUtc,DeliveryKind,MetadataText) VALUES(@message,@template,@name,@type,0,@bytes,@hash,SYSUTCDATETIME(),@kind,@metadata);";Add(cmd,"@message",DbType.Int64,messageId);Add(cmd,"@template",DbType.Int64,x.DocumentTemplateVersionId??(object)DBNull.Value);Add(cmd,"@name",DbType.String,x.FileName);Add(cmd,"@type",DbType.String,x.ContentType);Add(cmd,"@bytes",DbType.Binary,x.Content);Add(cmd,"@hash",DbType.Binary,Sha256(x.Content));Add(cmd,"@kind",DbType.Byte,x.DeliveryKind);Add(cmd,"@metadata",DbType.String,x.MetadataText??(object)DBNull.Value);await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);}
    /// <summary>
    /// The table and column names are put straight into the SQL, so callers pass fixed literals
    /// only. The row version is read inside the caller's transaction.
    /// </summary>
    async Task<byte[]> ReadRowVersionAsync(DbConnection c,DbTransaction tx,string table,string idColumn,long id,CancellationToken ct){using DbCommand cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText=$"SELECT RowVer FROM {table} WHERE {idColumn}=@id;";Add(cmd,"@id",DbType.Int64,id);return(byte[])await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false)??throw new InvalidOperationException("Saved scheduler entity not found.");}
    /// <summary>
    /// The entity id is stored as a string formatted with the invariant culture, so it looks the
    /// same whatever the server's locale.
    /// </summary>
    async Task InsertAuditAsync(DbConnection c,DbTransaction tx,string eventType,string entity,long id,string op,string? metadata,CancellationToken ct){using DbCommand cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT dbo.OperatorAuditEvent(EventType,EntityType,EntityId,OperatorName,SafeMetadata,CreatedUtc) VALUES(@event,@entity,@id,@operator,@metadata,SYSUTCDATETIME());";Add(cmd,"@event",DbType.String,eventType);Add(cmd,"@entity",DbType.String,entity);Add(cmd,"@id",DbType.String,id.ToString(System.Globalization.CultureInfo.InvariantCulture));Add(cmd,"@operator",DbType.String,op.Trim());Add(cmd,"@metadata",DbType.String,metadata);await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);}
    void AddJobValues(DbCommand cmd,SaveScheduledJobCommand x,DateTime? next){Add(cmd,"@name",DbType.String,x.DisplayName.Trim());Add(cmd,"@task",DbType.Byte,(byte)x.Task);Add(cmd,"@recurrence",DbType.Byte,(byte)x.Recurrence);Add(cmd,"@time",DbType.Time,x.LocalTime.ToTimeSpan());Add(cmd,"@zone",DbType.String,x.TimeZoneId.Trim());Add(cmd,"@target",DbType.Byte,(byte)x.TargetKind);Add(cmd,"@reference",DbType.String,x.TargetReference?.Trim()??(object)DBNull.Value);Add(cmd,"@destination",DbType.Byte,(byte)x.Destination);Add(cmd,"@caption",DbType.String,x.Caption?.Trim()??(object)DBNull.Value);Add(cmd,"@misfire",DbType.Byte,(byte)x.MisfirePolicy);Add(cmd,"@window",DbType.Int32,x.MisfireWindowSeconds);Add(cmd,"@next",DbType.DateTime2,next as object??DBNull.Value);Add(cmd,"@enabled",DbType.Boolean,x.IsEnabled);}
    /// <summary>
    /// Reads a job by column name, so the same code serves the plain job query and the joined retry
    /// query. The date-time columns are tagged UTC because the reader returns them without a kind.
    /// </summary>
    static ScheduledJobRecord ReadJob(DbDataReader r)=>new(Convert.ToInt64(r["ScheduledJobId"]),Convert.ToString(r["DisplayName"])??"",(ScheduledTaskKind)Convert.ToByte(r["TaskKind"]),(ScheduleRecurrenceKind)Convert.ToByte(r["RecurrenceKind"]),ReadTime(r["LocalTime"]),Convert.ToString(r["TimeZoneId"])??"Arab Standard Time",(ScheduledTargetKind)Convert.ToByte(r["TargetKind"]),r["TargetReference"] is DBNull?null:Convert.ToString(r["TargetReference"]),(ScheduledDestinationKind)Convert.ToByte(r["DestinationKind"]),r["Caption"] is DBNull?null:Convert.ToString(r["Caption"]),(ScheduleMisfirePolicy)Convert.ToByte(r["MisfirePolicy"]),Convert.ToInt32(r["MisfireWindowSeconds"]),r["NextRunUtc"] is DBNull?null:DateTime.SpecifyKind(Convert.ToDateTime(r["NextRunUtc"]),DateTimeKind.Utc),Convert.ToBoolean(r["IsEnabled"]),r["LastRunUtc"] is DBNull?null:DateTime.SpecifyKind(Convert.ToDateTime(r["LastRunUtc"]),DateTimeKind.Utc),r["LastOutcome"] is DBNull?null:Convert.ToString(r["LastOutcome"]),(byte[])r["RowVer"]);
    static DateTime? ReadUtc(object value)=>value is DBNull?null:DateTime.SpecifyKind(Convert.ToDateTime(value),DateTimeKind.Utc);
    /// <summary>
    /// Any fraction of a second in the stored time is dropped.
    /// </summary>
    static TimeOfDay ReadTime(object value)
    {var t=(TimeSpan)value;return new TimeOfDay(t.Hours,t.Minutes,t.Seconds);}
    /// <summary>
    /// Checks a job command and throws ArgumentException on the first problem found.
    /// </summary>
    static void Validate(SaveScheduledJobCommand x)
    {
        if(string.IsNullOrWhiteSpace(x.DisplayName)||string.IsNullOrWhiteSpace(x.OperatorName))throw new ArgumentException("Job name and operator are required.");
        // The window can be at most 86400 seconds, one day. Zero is allowed.
        if(x.MisfireWindowSeconds is<0 or>86400)throw new ArgumentException("Misfire window must be 0..86400 seconds.");
        // Looking up the zone throws for an unknown id, so a bad zone is rejected before it is
        // saved.
        _=TimeZoneInfo.FindSystemTimeZoneById(x.TimeZoneId);
        if(x.TargetKind!=ScheduledTargetKind.AllAccounts&&string.IsNullOrWhiteSpace(x.TargetReference))throw new ArgumentException("Target reference is required.");
        // Account-targeted jobs may only use the private destination.
        if(x.TargetKind==ScheduledTargetKind.Account&&x.Destination!=ScheduledDestinationKind.Private)throw new ArgumentException("A specific phone target supports private destination only.");
    }
    /// <summary>
    /// A draft needs a recipient and an operation, plus text, an attachment or a template. A
    /// template cannot be combined with an attachment.
    /// </summary>
    static void ValidateDraft(ScheduledOutboundDraft x)
    {
        if(string.IsNullOrWhiteSpace(x.RecipientAddress)||string.IsNullOrWhiteSpace(x.OperationCode))throw new ArgumentException("Scheduled output recipient and operation are required.");
        if(x.Template!=null)
        {
            if(x.Attachment!=null)throw new ArgumentException("Scheduled template output cannot also contain an attachment.");
            TemplateVariablesInputValidator.ValidateAndFreeze(x.Template);
        }
        if(string.IsNullOrWhiteSpace(x.MessageText)&&x.Attachment==null&&x.Template==null)throw new ArgumentException("Scheduled output text or attachment is required.");
        // 10485760 is 10 × 1024 × 1024 bytes.
        if(x.Attachment?.Content is {Length:>10485760})throw new ArgumentException("Scheduled attachment exceeds 10 MB.");
    }
    void Add(DbCommand cmd,string name,DbType type,object value)
    {if(dialect.Marker("Probe",0)=="?"){string pattern=System.Text.RegularExpressions.Regex.Escape(name)+"\\b";System.Text.RegularExpressions.Match m;while((m=System.Text.RegularExpressions.Regex.Match(cmd.CommandText,pattern)).Success){int index=cmd.CommandText.Take(m.Index).Count(ch=>ch=='?');cmd.CommandText=cmd.CommandText[..m.Index]+"?"+cmd.CommandText[(m.Index+m.Length)..];var p=cmd.CreateParameter();p.ParameterName="p"+cmd.Parameters.Count;p.DbType=type;p.Value=value;cmd.Parameters.Insert(index,p);}return;}var x=cmd.CreateParameter();x.ParameterName=name;x.DbType=type;x.Value=value;cmd.Parameters.Add(x);}
    /// <summary>
    /// The text is hashed as UTF-8, so the same string always gives the same key.
    /// </summary>
    static byte[] Sha256(string value)=>Sha256(Encoding.UTF8.GetBytes(value));
    static byte[] Sha256(byte[] value){using var h=SHA256.Create();return h.ComputeHash(value);}
    /// <summary>
    /// Local values are converted to UTC. Unspecified values are relabelled as UTC with no shift in
    /// the clock time.
    /// </summary>
    static DateTime EnsureUtc(DateTime x)=>x.Kind==DateTimeKind.Utc?x:x.Kind==DateTimeKind.Local?x.ToUniversalTime():DateTime.SpecifyKind(x,DateTimeKind.Utc);
}
