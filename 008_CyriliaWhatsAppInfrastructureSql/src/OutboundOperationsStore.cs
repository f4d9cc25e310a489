/*
 * Stores operator-driven outbound work in SQL: manual campaigns with one message per distinct
 * recipient, plus their attachments, template requests and audit rows. It also cancels single
 * messages and records audit rows for redacted exports. Each public operation opens its own
 * connection and transaction and calls AccountWorkGuard.EnterAsync before any other work. Campaign
 * enqueue is idempotent on RequestId: a SHA-256 key derived from it is looked up under update
 * locks, and a replay returns the stored campaign without writing anything. SQL is written with
 * named @ markers and rewritten to positional ? markers when the dialect uses them.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

using System.Text.RegularExpressions;

using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Accounts;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class OutboundOperationsStore : IOutboundOperationsStore
{
    /// <summary>
    /// The factory opens a fresh connection for every call. The dialect supplies markers and
    /// parameters for the raw queries and is passed on to the guard and writer helpers.
    /// </summary>
    private ISqlConnectionFactory _connectionFactory; private ISqlCommandDialect _dialect;

    public OutboundOperationsStore(ISqlConnectionFactory connectionFactory,ISqlCommandDialect dialect)
    { _connectionFactory=connectionFactory; _dialect=dialect; }

    public async Task<EnqueueManualCampaignResult> EnqueueManualCampaignAsync(
        EnqueueManualCampaignCommand command, CancellationToken cancellationToken)
    {
        Validate(command);
        // The same RequestId always hashes to the same 32-byte key, so a retried request finds the
        // campaign its first attempt created.
        byte[] campaignKey=Sha256("ManualCampaign|"+command.RequestId.ToString("D"));
        using var connection=await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Serializable isolation plus UPDLOCK,HOLDLOCK on the key lookup keeps the lock until
        // commit. A concurrent enqueue with the same RequestId therefore waits on the read, so two
        // requests cannot both see no row and both insert.
        using var transaction=connection.BeginTransaction(IsolationLevel.Serializable);
        await AccountWorkGuard.EnterAsync(connection,transaction,_dialect,cancellationToken).ConfigureAwait(false);
        long? existing=await ReadCampaignIdAsync(connection,transaction,campaignKey,cancellationToken).ConfigureAwait(false);
        // A replay reports the message count already stored, not the size of the new command's
        // target list, and flags the result as replayed.
        if(existing is long replayId)
        {
            var replayed=await CountCampaignMessagesAsync(connection,transaction,
                replayId,cancellationToken).ConfigureAwait(false);
            transaction.Commit();
            return new(replayId,replayed,true);
        }
        // Each distinct account id is checked once, in ascending order, before anything is
        // inserted. A throw here disposes the uncommitted transaction and rolls it back.
        foreach(long a in command.Targets.Select(x=>x.NotificationAccountId).Where(x=>x.HasValue).Select(x=>x!.Value).Distinct().OrderBy(x=>x))
            await AccountDeletionGuard.RequireAvailableAsync(connection,transaction,_dialect,a,cancellationToken).ConfigureAwait(false);
        // Holds one stamp per account. When several targets share an account, RequireDraftAsync
        // runs for each of them and the last returned stamp is the one kept.
        var workStamps=new Dictionary<long,AccountWorkStamp>();
        foreach(var target in command.Targets.Where(x=>x.NotificationAccountId.HasValue)
            .OrderBy(x=>x.NotificationAccountId))
            workStamps[target.NotificationAccountId!.Value]=await AccountWorkGuard.RequireDraftAsync(
                connection,transaction,_dialect,target.NotificationAccountId!.Value,
                target.WorkStamp,cancellationToken).ConfigureAwait(false);
        long campaignId=await InsertCampaignAsync(
            connection,transaction,command,campaignKey,cancellationToken).ConfigureAwait(false);
        int inserted=0;
        // Targets are deduplicated on recipient type plus trimmed address, compared
        // case-insensitively, and only the first target of each group is kept. For example, "
        // abc@x " and "ABC@x" of the same type give one message. The campaign row's TargetCount
        // uses the raw list count, so it can be larger than inserted.
        foreach(var target in command.Targets.GroupBy(x=>
            ((byte)x.RecipientType)+"|"+x.RecipientAddress.Trim(),StringComparer.OrdinalIgnoreCase)
            .Select(x=>x.First()))
        {
            // Cancelling mid-loop throws before commit, so no partial campaign is kept.
            cancellationToken.ThrowIfCancellationRequested();
            long messageId=await InsertMessageAsync(connection,transaction,
                campaignId,command,target,cancellationToken).ConfigureAwait(false);
            // Every message gets its own copy of the attachment row and bytes.
            if(command.Attachment is not null)
                await InsertAttachmentAsync(connection,transaction,messageId,
                    command.Attachment,cancellationToken).ConfigureAwait(false);
            if(command.Template is not null)
                await OutboundTemplateRequestWriter.InsertAsync(connection,transaction,_dialect,messageId,
                    command.Template,cancellationToken).ConfigureAwait(false);
            // The lookup cannot miss because every non-null account id was stamped in the loop
            // above.
            if(target.NotificationAccountId is long accountId)
                await AccountWorkGuard.RecordAsync(connection,transaction,_dialect,
                    AccountWorkKind.ManualOutbound,messageId,workStamps[accountId],
                    cancellationToken).ConfigureAwait(false);
            inserted++;
        }
        // The audit row records the deduplicated count, not the raw target count.
        await InsertAuditAsync(connection,transaction,
            "ManualCampaignCreated","OutboundCampaign",
            campaignId.ToString(CultureInfo.InvariantCulture),command.OperatorName,null,
            $"Targets={inserted};HasAttachment={command.Attachment is not null}",
            cancellationToken).ConfigureAwait(false);
        transaction.Commit();
        return new(campaignId,inserted,false);
    }

    /// <summary>
    /// Validates its arguments, then takes the same guard and hands the cancel to
    /// OutboundCancellation. The transaction is committed even when that call returns false.
    /// </summary>
    public async Task<bool> CancelAsync(long outboundMessageId, string operatorName,
        string reason, CancellationToken cancellationToken)
    {
        if(outboundMessageId<=0) throw new ArgumentOutOfRangeException(nameof(outboundMessageId));
        if(string.IsNullOrWhiteSpace(operatorName))throw new ArgumentException("Operator is required.",nameof(operatorName));
        if(string.IsNullOrWhiteSpace(reason))throw new ArgumentException("Cancellation reason is required.",nameof(reason));
        using var connection=await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var transaction=connection.BeginTransaction(IsolationLevel.Serializable);
        await AccountWorkGuard.EnterAsync(connection,transaction,_dialect,cancellationToken).ConfigureAwait(false);
        bool cancelled=await OutboundCancellation.CancelAsync(connection,transaction,_dialect,
            outboundMessageId,operatorName,reason,cancellationToken).ConfigureAwait(false);
        transaction.Commit();
        return cancelled;
    }

    public async Task RecordRedactedExportAsync(string operatorName, int rowCount,
        string safeFilterSummary, CancellationToken cancellationToken)
    {
        if(string.IsNullOrWhiteSpace(operatorName))throw new ArgumentException("Operator is required.",nameof(operatorName));
        using var connection=await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Uses the provider's default isolation level rather than Serializable, because it only
        // inserts one audit row.
        using var transaction=connection.BeginTransaction();
        await AccountWorkGuard.EnterAsync(connection,transaction,_dialect,cancellationToken).ConfigureAwait(false);
        // The literal "FILTERED" stands in for an entity id. rowCount and safeFilterSummary go
        // into SafeMetadata exactly as passed.
        await InsertAuditAsync(connection,transaction,"OutboundMessagesRedactedExport",
            "OutboundMessage","FILTERED",operatorName,null,
            $"Rows={rowCount};{safeFilterSummary}",cancellationToken).ConfigureAwait(false);
        transaction.Commit();
    }

    private async Task<long?> ReadCampaignIdAsync(DbConnection c, DbTransaction t,
        byte[] key, CancellationToken ct)
    {
        using var q=c.CreateCommand(); q.Transaction=t;
        // These lookups call the dialect directly instead of going through AddNamed.
        string marker=_dialect.Marker("Key",0);
        q.CommandText="SELECT OutboundCampaignId FROM dbo.OutboundCampaign WITH(UPDLOCK,HOLDLOCK) WHERE CampaignKey="+marker+";";
        _dialect.AddParameter(q,"Key",0,DbType.Binary,key);
        object? value=await q.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // Returns null when no campaign has this key. Convert.ToInt64 accepts whatever numeric
        // type the provider returns.
        return value is null or DBNull ? null : Convert.ToInt64(value);
    }
    private async Task<int> CountCampaignMessagesAsync(DbConnection c,DbTransaction t,long id,CancellationToken ct)
    {
        using var q=c.CreateCommand(); q.Transaction=t;
        string marker=_dialect.Marker("Id",0);
        q.CommandText="SELECT COUNT(*) FROM dbo.OutboundMessage WHERE OutboundCampaignId="+marker+";";
        _dialect.AddParameter(q,"Id",0,DbType.Int64,id);
        return Convert.ToInt32(await q.ExecuteScalarAsync(ct).ConfigureAwait(false));
    }
    private async Task<long> InsertCampaignAsync(DbConnection c,DbTransaction t,
        EnqueueManualCampaignCommand x,byte[] key,CancellationToken ct)
    {
        using var q=c.CreateCommand(); q.Transaction=t;
        // SCOPE_IDENTITY returns a numeric value, so it is cast to bigint to read the new campaign
        // id in the same batch.
        q.CommandText="INSERT dbo.OutboundCampaign(CampaignKey,DisplayName,TargetCount,CreatedBy,CreatedUtc) VALUES(@key,@name,@count,@by,SYSUTCDATETIME());SELECT CAST(SCOPE_IDENTITY() AS bigint);";
        AddNamed(q,"@key",DbType.Binary,key);AddNamed(q,"@name",DbType.String,x.DisplayName.Trim());
        AddNamed(q,"@count",DbType.Int32,x.Targets.Count);AddNamed(q,"@by",DbType.String,x.OperatorName.Trim());
        return Convert.ToInt64(await q.ExecuteScalarAsync(ct).ConfigureAwait(false));
    }
    private async Task<long> InsertMessageAsync(DbConnection c,DbTransaction t,long campaignId,
        EnqueueManualCampaignCommand x,ManualOutboundTarget target,CancellationToken ct)
    {
        using var q=c.CreateCommand(); q.Transaction=t;
        // The address is uppercased to match the case-insensitive grouping in the enqueue loop, so
        // two addresses grouped together would also share this idempotency key.
        byte[] key=Sha256("ManualMessage|"+x.RequestId.ToString("D")+"|"+
            ((byte)target.RecipientType)+"|"+target.RecipientAddress.Trim().ToUpperInvariant());
        // New messages start with State 0, zero attempts and AvailableUtc set to the insert time.
        // The RoutingOperationCode is 'Manual' and SourceKind is 1.
        q.CommandText="""
INSERT dbo.OutboundMessage(
  BusinessEventId,NotificationAccountId,MessageTemplateVersionId,RecipientType,RecipientAddress,
  MessageText,State,OutgoingIdempotencyKey,AvailableUtc,AttemptCount,CreatedUtc,
  PreferredSenderDeviceAddress,RoutingOperationCode,SourceKind,OutboundCampaignId,CreatedBy)
VALUES(NULL,@account,NULL,@type,@recipient,@text,0,@key,SYSUTCDATETIME(),0,SYSUTCDATETIME(),
       @sender,N'Manual',1,@campaign,@by);
SELECT CAST(SCOPE_IDENTITY() AS bigint);
""";
        // A target without an account is stored with a NULL account.
        AddNamed(q,"@account",DbType.Int64,target.NotificationAccountId ?? (object)DBNull.Value);
        AddNamed(q,"@type",DbType.Byte,(byte)target.RecipientType);
        AddNamed(q,"@recipient",DbType.String,target.RecipientAddress.Trim());
        // A null text becomes NULL. A whitespace-only text is trimmed to an empty string and stays
        // non-null.
        AddNamed(q,"@text",DbType.String,(object?)x.MessageText?.Trim()??DBNull.Value);
        AddNamed(q,"@key",DbType.Binary,key);
        AddNamed(q,"@sender",DbType.String,x.SenderDeviceAddress.Trim());
        AddNamed(q,"@campaign",DbType.Int64,campaignId);
        AddNamed(q,"@by",DbType.String,x.OperatorName.Trim());
        return Convert.ToInt64(await q.ExecuteScalarAsync(ct).ConfigureAwait(false));
    }
    private async Task InsertAttachmentAsync(DbConnection c,DbTransaction t,long messageId,
        ManualOutboundAttachment a,CancellationToken ct)
    {
        using var q=c.CreateCommand(); q.Transaction=t;
        q.CommandText="""
INSERT dbo.OutboundAttachment(
  OutboundMessageId,DocumentTemplateVersionId,FileName,ContentType,RenderFormat,
  RenderedBytes,ContentHash,CreatedUtc,DeliveryKind,MetadataText)
VALUES(@message,NULL,@name,@contentType,0,@bytes,@hash,SYSUTCDATETIME(),@kind,@metadata);
""";
        AddNamed(q,"@message",DbType.Int64,messageId);AddNamed(q,"@name",DbType.String,a.FileName);
        AddNamed(q,"@contentType",DbType.String,a.ContentType);AddNamed(q,"@bytes",DbType.Binary,a.Content);
        AddNamed(q,"@hash",DbType.Binary,Sha256(a.Content));AddNamed(q,"@kind",DbType.Byte,(byte)a.Kind);
        // Only vCard attachments carry metadata. All other kinds store NULL.
        string? metadata=a.Kind==ManualAttachmentKind.VCard
            ?OutboundVCardMetadataCodec.Serialize(new OutboundVCardMetadata(
                a.VCardName,a.VCardContactNumber,a.VCardWelcomeMessage))
            :null;
        AddNamed(q,"@metadata",DbType.String,metadata??(object)DBNull.Value);
        await q.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
    private async Task InsertAuditAsync(DbConnection c,DbTransaction t,string eventType,
        string entityType,string entityId,string operatorName,string? reason,string metadata,CancellationToken ct)
    {
        using var q=c.CreateCommand(); q.Transaction=t;
        q.CommandText="INSERT dbo.OperatorAuditEvent(EventType,EntityType,EntityId,OperatorName,Reason,SafeMetadata,CreatedUtc) VALUES(@event,@entity,@id,@operator,@reason,@metadata,SYSUTCDATETIME());";
        AddNamed(q,"@event",DbType.String,eventType);AddNamed(q,"@entity",DbType.String,entityType);
        AddNamed(q,"@id",DbType.String,entityId);AddNamed(q,"@operator",DbType.String,operatorName.Trim());
        AddNamed(q,"@reason",DbType.String,reason??(object)DBNull.Value);
        AddNamed(q,"@metadata",DbType.String,metadata??(object)DBNull.Value);
        await q.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Throws ArgumentException without a parameter name. A template combined with whitespace-only
    /// text still passes, because only non-blank text is rejected alongside a template.
    /// </summary>
    private static void Validate(EnqueueManualCampaignCommand x)
    {
        if(x.RequestId==Guid.Empty)throw new ArgumentException("RequestId is required.");
        if(string.IsNullOrWhiteSpace(x.DisplayName)||string.IsNullOrWhiteSpace(x.OperatorName))
            throw new ArgumentException("Campaign name and operator are required.");
        if(string.IsNullOrWhiteSpace(x.SenderDeviceAddress))
            throw new ArgumentException("A WhatsApp session address is required.");
        // The bound is inclusive, 1 to 5000, and counts targets before duplicates are removed.
        int targets=x.Targets.Count;if(targets<1||targets>5000)throw new ArgumentException("Campaign targets must be 1..5000.");
        if(x.Template is not null && (x.Attachment is not null || !string.IsNullOrWhiteSpace(x.MessageText)))
            throw new ArgumentException("Template content cannot be combined with local text or attachments.");
        if(string.IsNullOrWhiteSpace(x.MessageText)&&x.Attachment is null&&x.Template is null)
            throw new ArgumentException("Text or attachment is required.");
        // The limit is 10,485,760 bytes. Content of exactly that size is accepted.
        if(x.Attachment?.Content is not null && x.Attachment.Content.Length>10*1024*1024)
            throw new ArgumentException("Attachment exceeds 10 MB.");
        var attachment=x.Attachment;
        if(attachment is not null&&attachment.Kind==ManualAttachmentKind.VCard&&
            (string.IsNullOrWhiteSpace(attachment.VCardName)||
             string.IsNullOrWhiteSpace(attachment.VCardContactNumber)))
            throw new ArgumentException("vCard name and contact number are required.");
        if(x.Targets.Any(t=>string.IsNullOrWhiteSpace(t.RecipientAddress)))
            throw new ArgumentException("Recipient is required.");
    }
    private void AddNamed(DbCommand command,string name,DbType type,object value)
    {
        // Asks the dialect for a marker with a dummy name just to learn whether it is positional.
        if(_dialect.Marker("Probe",0)=="?")
        {
            string pattern=Regex.Escape(name)+@"\b";int count=Regex.Matches(command.CommandText,pattern).Count;
            command.CommandText=Regex.Replace(command.CommandText,pattern,"?");
            for(int i=0;i<count;i++){var parameter=command.CreateParameter();
                parameter.ParameterName="p"+command.Parameters.Count;parameter.DbType=type;parameter.Value=value;
                command.Parameters.Add(parameter);}
            return;
        }
        // Named dialects keep the @ name in both the SQL and the parameter.
        var p=command.CreateParameter();p.ParameterName=name;p.DbType=type;p.Value=value;command.Parameters.Add(p);
    }
    /// <summary>
    /// Strings are hashed over their UTF-8 bytes.
    /// </summary>
    private static byte[]Sha256(string value)=>Sha256(System.Text.Encoding.UTF8.GetBytes(value));
    private static byte[]Sha256(byte[] value){using var h=SHA256.Create();return h.ComputeHash(value);}
}
