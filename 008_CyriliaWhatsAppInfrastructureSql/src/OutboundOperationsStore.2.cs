/*
 * Persists operator-driven outbound work to SQL Server: manual campaigns with one message row per
 * distinct recipient, cancellation of single queued messages, and audit rows for redacted exports.
 * Each public method opens its own connection and transaction and runs every command on that
 * transaction. Each writes an OperatorAuditEvent row through InsertAuditAsync inside that
 * transaction; a cancel writes one only when a row changed. Each commits once at the end, so an
 * exception before Commit leaves none of its rows. Commands use @name placeholders bound through
 * AddNamed, which rewrites them to question marks when the dialect is positional. SHA-256 keys
 * derived from the request id make a repeated campaign request return the stored campaign instead
 * of inserting another.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Domain;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Holds no mutable state beyond the two injected dependencies, so each call works only with its
/// own connection and transaction.
/// </summary>
public sealed class OutboundOperationsStore : IOutboundOperationsStore
{
    private readonly ISqlConnectionFactory connectionFactory;
    /// <summary>
    /// Supplies placeholder text and parameter binding; AddNamed and CancelAsync also ask it for a
    /// probe marker to tell positional from named placeholders.
    /// </summary>
    private readonly ISqlCommandDialect dialect;
    public OutboundOperationsStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect)
    {
        this.connectionFactory = connectionFactory;
        this.dialect = dialect;
    }

    public async Task<EnqueueManualCampaignResult> EnqueueManualCampaignAsync(
        EnqueueManualCampaignCommand command,
        CancellationToken cancellationToken)
    {
        // Validation runs before any connection is opened, so a rejected command touches no rows.
        Validate(command);
        // The key depends only on RequestId, so resubmitting the same request id with different
        // targets or text still maps to the first campaign.
        byte[] campaignKey = Sha256(
            "ManualCampaign|" + command.RequestId.ToString("D"));
        using DbConnection connection = await connectionFactory
            .OpenAsync(cancellationToken).ConfigureAwait(false);
        using DbTransaction transaction = connection
            .BeginTransaction(IsolationLevel.Serializable);
        // Under the serializable transaction the UPDLOCK,HOLDLOCK read keeps a lock on the key
        // even when no row exists, so a concurrent call with the same RequestId waits here and
        // then finds the campaign this call inserts.
        long? existing = await ReadCampaignIdAsync(
            connection, transaction, campaignKey, cancellationToken)
            .ConfigureAwait(false);
        if (existing is not null)
        {
            long replayId = existing.Value;
            // A replay reports the number of message rows stored, which can be lower than the
            // submitted target count because duplicate recipients were collapsed.
            int replayTotal = await CountCampaignMessagesAsync(
                connection, transaction, replayId, cancellationToken)
                .ConfigureAwait(false);
            transaction.Commit();
            return new EnqueueManualCampaignResult(
                replayId,
                replayTotal,
                Replay: true);
        }
        // Null account ids are skipped and the rest are checked once each in ascending order, so
        // concurrent campaigns touching the same accounts check them in the same order; if a check
        // throws, the transaction is abandoned before the campaign row exists.
        foreach (long? accountId in command.Targets
            .Select(static target => target.NotificationAccountId)
            .Where(static target => target is not null)
            .Distinct()
            .OrderBy(static target => target))
        {
            await AccountDeletionGuard.RequireAvailableAsync(
                connection,
                transaction,
                dialect,
                accountId,
                cancellationToken)
                .ConfigureAwait(false);
        }
        // TargetCount is stored from the raw Targets count, before duplicates are removed below.
        long campaignId = await InsertCampaignAsync(
            connection, transaction, command, campaignKey, cancellationToken)
            .ConfigureAwait(false);
        int inserted = 0;
        // Targets are deduplicated by recipient type plus trimmed address, ignoring case, keeping
        // the first occurrence; two targets of the same type with addresses "abc " and "ABC" yield
        // one message and inserted = 1, while the campaign row still records TargetCount 2.
        foreach (ManualOutboundTarget target in command.Targets
            .GroupBy(static target => (byte)target.RecipientType +
                "|" + target.RecipientAddress.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.First()))
        {
            // Checked per target so a cancelled large campaign stops between inserts; the
            // uncommitted rows are rolled back when the transaction is disposed.
            cancellationToken.ThrowIfCancellationRequested();
            long messageId = await InsertMessageAsync(
                connection,
                transaction,
                campaignId,
                command,
                target,
                cancellationToken).ConfigureAwait(false);
            // The same attachment bytes are stored once per message row, not shared across the
            // campaign.
            if (command.Attachment is not null)
            {
                await InsertAttachmentAsync(
                    connection,
                    transaction,
                    messageId,
                    command.Attachment,
                    cancellationToken).ConfigureAwait(false);
            }
            // Validate rejects a template combined with text or an attachment, so for any campaign
            // at most one of this branch and the attachment branch runs.
            if (command.Template is not null)
            {
                await OutboundTemplateRequestWriter.InsertAsync(
                    connection,
                    transaction,
                    dialect,
                    messageId,
                    command.Template,
                    cancellationToken).ConfigureAwait(false);
            }
            inserted++;
        }
        // The audit records the deduplicated count, not the submitted one.
        await InsertAuditAsync(
            connection,
            transaction,
            "ManualCampaignCreated",
            "OutboundCampaign",
            campaignId.ToString(CultureInfo.InvariantCulture),
            command.OperatorName,
            null,
            $"Targets={inserted};HasAttachment={command.Attachment is not null}",
            cancellationToken).ConfigureAwait(false);
        // Commit happens only after every message, attachment and template row is written, so the
        // campaign becomes visible all at once or not at all.
        transaction.Commit();
        return new EnqueueManualCampaignResult(campaignId, inserted, Replay: false);
    }

    public async Task<bool> CancelAsync(
        long outboundMessageId,
        string operatorName,
        string reason,
        CancellationToken cancellationToken)
    {
        // All three arguments are checked before opening a connection; the operator name and
        // reason are stored trimmed.
        if (outboundMessageId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(outboundMessageId));
        }
        if (string.IsNullOrWhiteSpace(operatorName))
        {
            throw new ArgumentException(
                "Operator is required.", nameof(operatorName));
        }
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new ArgumentException(
                "Cancellation reason is required.", nameof(reason));
        }

        using DbConnection connection = await connectionFactory
            .OpenAsync(cancellationToken).ConfigureAwait(false);
        using DbTransaction transaction = connection
            .BeginTransaction(IsolationLevel.Serializable);
        using DbCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // The ordinal passed to Marker must match the one given to AddParameter for the same value
        // in the named branch below.
        string idMarker = dialect.Marker("Id", 0);
        string byMarker = dialect.Marker("By", 1);
        string reasonMarker = dialect.Marker("Reason", 2);
        // Only a text message in one of three listed states, or a template message in one of four
        // listed states whose template request has not started submission, is updated; clearing
        // the lease columns releases any claim on the row, and SELECT @@ROWCOUNT returns how many
        // rows the UPDATE touched.
        command.CommandText = $@"UPDATE dbo.OutboundMessage
   SET State=8,CancelledUtc=SYSUTCDATETIME(),CancelledBy={byMarker},CancelReason={reasonMarker},
       StateChangedUtc=SYSUTCDATETIME(),
       LeaseOwner=NULL,LeaseToken=NULL,LeaseExpiresUtc=NULL
 WHERE OutboundMessageId={idMarker}
   AND ((PayloadKind=0 AND State IN(0,2,5)) OR (PayloadKind=1 AND State IN(0,1,5,10)
     AND EXISTS(SELECT 1 FROM dbo.OutboundTemplateRequest t WHERE t.OutboundMessageId=dbo.OutboundMessage.OutboundMessageId AND t.SubmitStartedUtc IS NULL)));
SELECT @@ROWCOUNT;";
        // With positional markers values bind in textual order, By and Reason from SET and then Id
        // from WHERE; the named branch binds by ordinal, so both orders must be kept in step with
        // the SQL if it is edited.
        if (dialect.Marker("Probe", 0) == "?")
        {
            dialect.AddParameter(command, "By", 0, DbType.String, operatorName.Trim());
            dialect.AddParameter(command, "Reason", 1, DbType.String, reason.Trim());
            dialect.AddParameter(command, "Id", 2, DbType.Int64, outboundMessageId);
        }
        else
        {
            dialect.AddParameter(command, "Id", 0, DbType.Int64, outboundMessageId);
            dialect.AddParameter(command, "By", 1, DbType.String, operatorName.Trim());
            dialect.AddParameter(command, "Reason", 2, DbType.String, reason.Trim());
        }
        object? result = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        // Any count other than 1, including a null result which converts to 0, is reported as not
        // cancelled and writes no audit row.
        bool changed = Convert.ToInt32(result) == 1;
        if (changed)
        {
            await InsertAuditAsync(
                connection,
                transaction,
                "OutboundMessageCancelled",
                "OutboundMessage",
                outboundMessageId.ToString(CultureInfo.InvariantCulture),
                operatorName,
                reason,
                null,
                cancellationToken).ConfigureAwait(false);
        }
        // Commit runs in both cases; when nothing changed it only ends the transaction and
        // releases its locks.
        transaction.Commit();
        return changed;
    }
    public async Task RecordRedactedExportAsync(
        string operatorName,
        int rowCount,
        string safeFilterSummary,
        CancellationToken cancellationToken)
    {
        // rowCount and safeFilterSummary are not checked and go straight into the audit metadata
        // as written.
        if (string.IsNullOrWhiteSpace(operatorName))
        {
            throw new ArgumentException(
                "Operator is required.", nameof(operatorName));
        }
        using DbConnection connection = await connectionFactory
            .OpenAsync(cancellationToken).ConfigureAwait(false);
        using DbTransaction transaction = connection.BeginTransaction();
        // Uses the connection's default isolation level and inserts a single audit row whose
        // entity id is the literal FILTERED rather than a message id.
        await InsertAuditAsync(
            connection,
            transaction,
            "OutboundMessagesRedactedExport",
            "OutboundMessage",
            "FILTERED",
            operatorName,
            null,
            $"Rows={rowCount};{safeFilterSummary}",
            cancellationToken).ConfigureAwait(false);
        transaction.Commit();
    }

    /// <summary>
    /// Returns null when no campaign has the key; the lock hints are what keep the replay check
    /// consistent between concurrent requests.
    /// </summary>
    private async Task<long?> ReadCampaignIdAsync(DbConnection c, DbTransaction tx,
        byte[] key, CancellationToken ct)
    {
        using DbCommand cmd = c.CreateCommand();
        cmd.Transaction = tx;
        string marker = dialect.Marker("Key", 0);
        cmd.CommandText = "SELECT OutboundCampaignId FROM dbo.OutboundCampaign " +
            "WITH(UPDLOCK,HOLDLOCK) WHERE CampaignKey=" + marker + ";";
        dialect.AddParameter(cmd, "Key", 0, DbType.Binary, key);
        object? value = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // ExecuteScalar yields null when no row matches, and a DBNull value is handled the same
        // way.
        return value is null or DBNull
            ? null
            : Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Counts rows for the campaign inside the same transaction that found it.
    /// </summary>
    private async Task<int> CountCampaignMessagesAsync(
        DbConnection c,
        DbTransaction tx,
        long id,
        CancellationToken ct)
    {
        using DbCommand cmd = c.CreateCommand();
        cmd.Transaction = tx;
        string marker = dialect.Marker(
            "Id",
            0);
        cmd.CommandText = "SELECT COUNT(*) FROM dbo.OutboundMessage " +
            "WHERE OutboundCampaignId=" + marker + ";";
        dialect.AddParameter(
            cmd,
            "Id",
            0,
            DbType.Int64,
            id);
        return Convert.ToInt32(
            await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false),
            CultureInfo.InvariantCulture);
    }
    private async Task<long> InsertCampaignAsync(DbConnection c, DbTransaction tx,
        EnqueueManualCampaignCommand x, byte[] key, CancellationToken ct)
    {
        using DbCommand cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // SCOPE_IDENTITY in the same batch returns the id generated by this insert, cast to bigint
        // for Convert.ToInt64.
        cmd.CommandText = "INSERT dbo.OutboundCampaign(CampaignKey,DisplayName,TargetCount," +
            "CreatedBy,CreatedUtc) VALUES(@key,@name,@count,@by,SYSUTCDATETIME());" +
            "SELECT CAST(SCOPE_IDENTITY() AS bigint);";
        // AddNamed calls follow the order the names appear in the SQL, which the positional
        // rewrite relies on.
        AddNamed(cmd, "@key", DbType.Binary, key);
        AddNamed(cmd, "@name", DbType.String, x.DisplayName.Trim());
        AddNamed(cmd, "@count", DbType.Int32, x.Targets.Count);
        AddNamed(cmd, "@by", DbType.String, x.OperatorName.Trim());
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
    }
    private async Task<long> InsertMessageAsync(DbConnection c, DbTransaction tx,
        long campaignId, EnqueueManualCampaignCommand x,
        ManualOutboundTarget target, CancellationToken ct)
    {
        using DbCommand cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Because the address is trimmed and upper-cased here, two targets collapsed by the
        // case-insensitive grouping above would also produce the same per-message key.
        byte[] key = Sha256("ManualMessage|" + x.RequestId.ToString("D") + "|" +
            ((byte)target.RecipientType) + "|" +
            target.RecipientAddress.Trim().ToUpperInvariant());
        // New rows start in state 0 with zero attempts and are available immediately;
        // BusinessEventId and MessageTemplateVersionId stay NULL and RoutingOperationCode is fixed
        // to Manual.
        cmd.CommandText = @"INSERT dbo.OutboundMessage(
  BusinessEventId,NotificationAccountId,MessageTemplateVersionId,RecipientType,RecipientAddress,
  MessageText,State,OutgoingIdempotencyKey,AvailableUtc,AttemptCount,CreatedUtc,
  PreferredSenderDeviceAddress,RoutingOperationCode,SourceKind,OutboundCampaignId,CreatedBy)
VALUES(NULL,@account,NULL,@type,@recipient,@text,0,@key,SYSUTCDATETIME(),0,SYSUTCDATETIME(),
       @sender,N'Manual',1,@campaign,@by);
SELECT CAST(SCOPE_IDENTITY() AS bigint);";
        AddNamed(cmd, "@account", DbType.Int64, target.NotificationAccountId ?? (object)DBNull.Value);
        AddNamed(cmd, "@type", DbType.Byte, (byte)target.RecipientType);
        AddNamed(cmd, "@recipient", DbType.String, target.RecipientAddress.Trim());
        // Whitespace-only text passes Validate only alongside an attachment or template; after
        // Trim it is stored as an empty string, while null text is stored as NULL.
        AddNamed(cmd, "@text", DbType.String, x.MessageText?.Trim() ?? (object)DBNull.Value);
        AddNamed(cmd, "@key", DbType.Binary, key);
        AddNamed(cmd, "@sender", DbType.String, x.SenderDeviceAddress.Trim());
        AddNamed(cmd, "@campaign", DbType.Int64, campaignId);
        AddNamed(cmd, "@by", DbType.String, x.OperatorName.Trim());
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
    }
    private async Task InsertAttachmentAsync(DbConnection c, DbTransaction tx,
        long messageId, ManualOutboundAttachment attachment, CancellationToken ct)
    {
        using DbCommand cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // RenderFormat is fixed at 0 and DocumentTemplateVersionId is NULL for these
        // operator-supplied files.
        cmd.CommandText = @"INSERT dbo.OutboundAttachment(
  OutboundMessageId,DocumentTemplateVersionId,FileName,ContentType,RenderFormat,
  RenderedBytes,ContentHash,CreatedUtc,DeliveryKind,MetadataText)
VALUES(@message,NULL,@name,@contentType,0,@bytes,@hash,SYSUTCDATETIME(),@kind,@metadata);";
        AddNamed(cmd, "@message", DbType.Int64, messageId);
        AddNamed(cmd, "@name", DbType.String, attachment.FileName);
        AddNamed(cmd, "@contentType", DbType.String, attachment.ContentType);
        AddNamed(cmd, "@bytes", DbType.Binary, attachment.Content);
        // The hash is computed over the exact bytes stored in RenderedBytes.
        AddNamed(cmd, "@hash", DbType.Binary, Sha256(attachment.Content));
        AddNamed(cmd, "@kind", DbType.Byte, (byte)attachment.Kind);
        // Only vCard attachments carry metadata, built from the three vCard fields; Validate has
        // required the name and contact number, while the welcome message is not checked.
        string? metadata = attachment.Kind == ManualAttachmentKind.VCard
            ? OutboundVCardMetadataCodec.Serialize(
                new OutboundVCardMetadata(
                    attachment.VCardName,
                    attachment.VCardContactNumber,
                    attachment.VCardWelcomeMessage))
            : null;
        AddNamed(cmd, "@metadata", DbType.String, metadata ?? (object)DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
    private async Task InsertAuditAsync(DbConnection c, DbTransaction tx,
        string eventType, string entityType, string entityId, string operatorName,
        string? reason, string? metadata, CancellationToken ct)
    {
        using DbCommand cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // Shared by all three public methods; it runs on the caller's transaction so the audit row
        // commits or rolls back with the change it records.
        cmd.CommandText = "INSERT dbo.OperatorAuditEvent(EventType,EntityType,EntityId,OperatorName,Reason,SafeMetadata,CreatedUtc) VALUES(@event,@entity,@id,@operator,@reason,@metadata,SYSUTCDATETIME());";
        AddNamed(cmd, "@event", DbType.String, eventType);
        AddNamed(cmd, "@entity", DbType.String, entityType);
        AddNamed(cmd, "@id", DbType.String, entityId);
        AddNamed(cmd, "@operator", DbType.String, operatorName.Trim());
        AddNamed(cmd, "@reason", DbType.String, reason ?? (object)DBNull.Value);
        AddNamed(cmd, "@metadata", DbType.String, metadata ?? (object)DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Checks run in this order and the first failure wins; a command with a template and a 20 MB
    /// attachment fails on the combination rule before the size rule.
    /// </summary>
    private static void Validate(EnqueueManualCampaignCommand x)
    {
        if (x.RequestId == Guid.Empty)
        {
            throw new ArgumentException("RequestId is required.");
        }
        if (string.IsNullOrWhiteSpace(x.DisplayName) || string.IsNullOrWhiteSpace(x.OperatorName))
        {
            throw new ArgumentException("Campaign name and operator are required.");
        }
        if (string.IsNullOrWhiteSpace(x.SenderDeviceAddress))
        {
            throw new ArgumentException("A WhatsApp session address is required.");
        }
        if (x.Targets.Count is < 1 or > 5000)
        {
            throw new ArgumentException("Campaign targets must be 1..5000.");
        }
        if (x.Template is not null &&
            (x.Attachment is not null || !string.IsNullOrWhiteSpace(x.MessageText)))
        {
            throw new ArgumentException(
                "Template content cannot be combined with local text or attachments.");
        }
        if (string.IsNullOrWhiteSpace(x.MessageText) &&
            x.Attachment is null && x.Template is null)
        {
            throw new ArgumentException("Text or attachment is required.");
        }
        // The limit is 10 * 1024 * 1024 = 10,485,760 bytes; an attachment with null content skips
        // this check.
        if (x.Attachment?.Content is not null &&
            x.Attachment.Content.Length > 10 * 1024 * 1024)
        {
            throw new ArgumentException("Attachment exceeds 10 MB.");
        }
        if (x.Attachment is { Kind: ManualAttachmentKind.VCard } &&
            (string.IsNullOrWhiteSpace(x.Attachment.VCardName) ||
             string.IsNullOrWhiteSpace(x.Attachment.VCardContactNumber)))
        {
            throw new ArgumentException(
                "vCard name and contact number are required.");
        }
        if (x.Targets.Any(static t => string.IsNullOrWhiteSpace(t.RecipientAddress)))
        {
            throw new ArgumentException("Recipient is required.");
        }
    }
    /// <summary>
    /// For a positional dialect every whole-word occurrence of the name becomes ? and one parameter
    /// per occurrence is appended, named p0, p1 and so on from the current parameter count; values
    /// bind by position, so calls must come in the order the names appear in the SQL.
    /// </summary>
    private void AddNamed(DbCommand command, string name, DbType type, object value)
    {
        if (dialect.Marker("Probe", 0) == "?")
        {
            // The trailing \b keeps a name from matching inside a longer one, such as @name inside
            // @nameX.
            string pattern = Regex.Escape(name) + @"\b";
            int count = Regex.Matches(command.CommandText, pattern).Count;
            command.CommandText = Regex.Replace(command.CommandText, pattern, "?");
            for (int index = 0; index < count; index++)
            {
                DbParameter positional = command.CreateParameter();
                positional.ParameterName = "p" + command.Parameters.Count;
                positional.DbType = type;
                positional.Value = value;
                command.Parameters.Add(positional);
            }
            return;
        }
        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.DbType = type;
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }
    /// <summary>
    /// Hashes the UTF-8 bytes of the string, giving a 32-byte digest used as a binary key.
    /// </summary>
    private static byte[] Sha256(string value)
    {
        return Sha256(System.Text.Encoding.UTF8.GetBytes(value));
    }
    private static byte[] Sha256(byte[] value)
    {
        using SHA256 hash = SHA256.Create();
        return hash.ComputeHash(value);
    }
}
