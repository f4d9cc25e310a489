/*
 * Persists the template delivery binding chosen for each producer and document type in
 * dbo.TemplateDeliveryBinding, using rowversion checks for optimistic concurrency. The public
 * ReadAsync, SaveAsync and ResetAsync each open their own connection, and the two writes run in a
 * serializable transaction with AccountWorkGuard entered first. Callers that already hold a
 * transaction can reuse the same steps through SaveInTransactionAsync and the connection-taking
 * ReadAsync. Before reading or saving, EnsureProducerAsync checks the producer against the shared
 * ActiveProducerSql predicate, and every SQL value is bound through P. ReadSavedBindingsAsync
 * loads a batch of exact keys in one query.
 */
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Provider.Abstractions;
using System.Data;
using System.Data.Common;
namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;
public sealed class TemplateDeliveryBindingStore(
    ISqlConnectionFactory factory,
    ISqlCommandDialect dialect)
    : ITemplateDeliveryBindingStore, ITemplateBindingSummaryReader
{
    /// <summary>
    /// Predicate fragment that expects dbo.TemplateDeliveryProducer aliased as p. It drops kind 1
    /// producers whose operation setting or account is soft-deleted. It also drops kind 5 producers
    /// whose account has a soft-deleted DailyEntry operation setting. For that account, scope 1
    /// uses OwnerId directly and scope 2 resolves OwnerId through AccountGroupLink. Producers of
    /// any other kind always pass.
    /// </summary>
    private const string ActiveProducerSql =
        "NOT EXISTS (\r\n" +
        "    SELECT 1 FROM dbo.AccountOperationSetting operation\r\n" +
        "    JOIN dbo.NotificationAccount account ON account.NotificationAccountId = operation.NotificationAccountId\r\n" +
        "    WHERE p.ProducerKind = 1 AND operation.AccountOperationSettingId = p.ProducerId\r\n" +
        "        AND (operation.DeletedUtc IS NOT NULL OR account.DeletedUtc IS NOT NULL))\r\n" +
        "AND NOT EXISTS (\r\n" +
        "    SELECT 1 FROM dbo.DailyEntryDocumentRule documentRule\r\n" +
        "    LEFT JOIN dbo.AccountGroupLink link ON documentRule.ScopeKind = 2 AND link.AccountGroupLinkId = documentRule.OwnerId\r\n" +
        "    JOIN dbo.AccountOperationSetting operation ON operation.OperationCode = N'DailyEntry'\r\n" +
        "        AND operation.NotificationAccountId = CASE WHEN documentRule.ScopeKind = 1 THEN documentRule.OwnerId\r\n" +
        "            ELSE link.NotificationAccountId END\r\n" +
        "    WHERE p.ProducerKind = 5 AND documentRule.DailyEntryRuleId = p.ProducerId AND operation.DeletedUtc IS NOT NULL)";

    private ISqlConnectionFactory factory = factory;
    private ISqlCommandDialect dialect = dialect;

    public async Task<StoredTemplateDeliveryBinding?> ReadAsync(
        TemplateProducerKey key,
        ManualTemplateDocumentKind type,
        bool includeDefault,
        CancellationToken ct)
    {
        // Reads without a transaction, so the query carries no lock hints. With includeDefault, a
        // missing producer row falls back to the type default row.
        ValidateKey(key, type);
        await using var c = await factory.OpenAsync(ct);
        await EnsureProducerAsync(c, null, key, type, ct);
        return await ReadAsync(c, null, key, type, includeDefault, ct);
    }

    public async Task<StoredTemplateDeliveryBinding?> SaveAsync(
        TemplateProducerKey key,
        TemplateDeliveryBinding binding,
        string? expectedRowVersion,
        CancellationToken ct)
    {
        // Daily entry rule bindings are rejected here, so the transaction below never writes them.
        if (key.Kind == TemplateProducerKind.DailyEntryRule)
        {
            throw new ArgumentException("Save the rule and binding atomically through DailyEntryDocumentRuleStore.");
        }

        await using var c = await factory.OpenAsync(ct);
        await using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        // The guard is entered inside the transaction, before the binding rows are read or
        // written.
        await AccountWorkGuard.EnterAsync(c, tx, dialect, ct, false);
        var result = await SaveInTransactionAsync(c, tx, key, binding, expectedRowVersion, ct);
        // Any exception above skips Commit, so the transaction is disposed uncommitted.
        tx.Commit();
        return result;
    }

    public async Task ResetAsync(
        TemplateProducerKey key,
        ManualTemplateDocumentKind type,
        string expectedRowVersion,
        CancellationToken ct)
    {
        ValidateKey(key, type);
        // Rule bindings belong to their rule, as in SaveAsync.
        if (key.Kind == TemplateProducerKind.DailyEntryRule)
        {
            throw new ArgumentException("Save the rule and binding atomically through DailyEntryDocumentRuleStore.");
        }

        // Invalid base64 throws FormatException before a connection is opened.
        var expected = Convert.FromBase64String(expectedRowVersion);
        await using var c = await factory.OpenAsync(ct);
        await using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        await AccountWorkGuard.EnterAsync(c, tx, dialect, ct, false);
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // The RowVer match turns the delete into a compare-and-delete.
        cmd.CommandText = $"DELETE dbo.TemplateDeliveryBinding WHERE ProducerKind={P(cmd,DbType.Byte,(byte)key.Kind)} AND ProducerId={P(cmd,DbType.Int64,key.Id)} AND DocumentType={P(cmd,DbType.Byte,(byte)type)} AND RowVer={P(cmd,DbType.Binary,expected)};";
        // Zero rows means the binding changed or vanished since it was read.
        if (await cmd.ExecuteNonQueryAsync(ct) != 1)
        {
            throw new TemplateBindingConcurrencyException();
        }

        tx.Commit();
    }

    internal async Task<StoredTemplateDeliveryBinding?> SaveInTransactionAsync(
        DbConnection c,
        DbTransaction tx,
        TemplateProducerKey key,
        TemplateDeliveryBinding binding,
        string? expectedRowVersion,
        CancellationToken ct)
    {
        ValidateKey(key, binding.DocumentType);
        // The flag is true only for type defaults and daily entry rules.
        binding.Validate(key.Kind is TemplateProducerKind.TypeDefault or TemplateProducerKind.DailyEntryRule);
        byte[]? expected = null;
        // A null version means the caller expects no row to exist yet. Otherwise it must decode to
        // the 8-byte rowversion that ReadAsync produced as base64, for example "AAAAAAAAB9E=".
        if (expectedRowVersion is not null)
        {
            expected = Convert.FromBase64String(expectedRowVersion);
            if (expected.Length != 8)
            {
                throw new ArgumentException("Invalid rowversion.");
            }
        }

        await EnsureProducerAsync(c, tx, key, binding.DocumentType, ct);
        // For this method and these producer kinds, the binding must fit the owning setting's
        // ContentMode. The read uses UPDLOCK and HOLDLOCK, so the mode cannot change before
        // commit. Table and column names come only from the two fixed literals.
        if (binding.Method == DocumentDeliveryMethod.BelritraTemplate
            && key.Kind is TemplateProducerKind.AccountOperation or TemplateProducerKind.GroupRule)
        {
            await using var mode = c.CreateCommand();
            mode.Transaction = tx;
            var table = key.Kind == TemplateProducerKind.AccountOperation ? "AccountOperationSetting" : "AccountGroupDeliverySetting";
            var idColumn = key.Kind == TemplateProducerKind.AccountOperation ? "AccountOperationSettingId" : "AccountGroupDeliverySettingId";
            mode.CommandText = $"SELECT ContentMode FROM dbo.{table} WITH(UPDLOCK,HOLDLOCK) WHERE {idColumn}={P(mode,DbType.Int64,key.Id)};";
            TemplateTransferContent.Validate(binding, (TransferDeliveryContentMode)Convert.ToByte(await mode.ExecuteScalarAsync(ct)));
        }

        // The current row is read under update locks and compared as base64 text. Null matches
        // null when inserting a new binding. A stored row with a null expected version fails, and
        // so does a missing row with a non-null version.
        var old = await ReadAsync(c, tx, key, binding.DocumentType, false, ct);
        if (old?.RowVersion != expectedRowVersion)
        {
            throw new TemplateBindingConcurrencyException();
        }

        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // cols and vals are parallel arrays, so their order must match. Each P call adds the next
        // parameter, and a missing template or revision binds DBNull.
        string[] cols = ["DeliveryMethod", "TemplateId", "RevisionId", "RevisionNumber", "TemplateName", "OutputType", "MappingVersion", "SchemaJson", "ManifestJson"];
        string[] vals =
        [
            P(cmd, DbType.Byte, (byte)binding.Method), P(cmd, DbType.Guid, binding.Template?.Id),
            P(cmd, DbType.Guid, binding.Revision?.Id), P(cmd, DbType.Int32, binding.Revision?.RevisionNumber),
            P(cmd, DbType.String, binding.Template?.Name), P(cmd, DbType.Byte, binding.Output is null ? null : (byte)binding.Output),
            P(cmd, DbType.String, binding.MappingVersion), P(cmd, DbType.String, binding.Revision?.VariablesSchemaJson),
            P(cmd, DbType.String, binding.Revision?.ContentManifestJson)
        ];

        if (old is null)
        {
            cmd.CommandText = $"INSERT dbo.TemplateDeliveryBinding({string.Join(",", cols)},ProducerKind,ProducerId,DocumentType,UpdatedUtc) VALUES({string.Join(",", vals)},{P(cmd,DbType.Byte,(byte)key.Kind)},{P(cmd,DbType.Int64,key.Id)},{P(cmd,DbType.Byte,(byte)binding.DocumentType)},SYSUTCDATETIME());";
        }
        else
        {
            // The update runs only when old existed and matched, so expected is non-null here. The
            // RowVer condition checks the version once more inside the statement.
            cmd.CommandText = $"UPDATE dbo.TemplateDeliveryBinding SET {string.Join(",", cols.Zip(vals, (a, b) => a + "=" + b))},UpdatedUtc=SYSUTCDATETIME() WHERE ProducerKind={P(cmd,DbType.Byte,(byte)key.Kind)} AND ProducerId={P(cmd,DbType.Int64,key.Id)} AND DocumentType={P(cmd,DbType.Byte,(byte)binding.DocumentType)} AND RowVer={P(cmd,DbType.Binary,expected!)};";
        }

        // Anything other than exactly one affected row is reported as a concurrency conflict.
        if (await cmd.ExecuteNonQueryAsync(ct) != 1)
        {
            throw new TemplateBindingConcurrencyException();
        }

        // The row is re-read so the caller gets the new rowversion.
        return await ReadAsync(c, tx, key, binding.DocumentType, false, ct);
    }

    internal async Task<StoredTemplateDeliveryBinding?> ReadAsync(DbConnection c, DbTransaction? tx, TemplateProducerKey key, ManualTemplateDocumentKind type, bool includeDefault, CancellationToken ct)
    {
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        var producerPredicate = $"(ProducerKind={P(cmd,DbType.Byte,(byte)key.Kind)} AND ProducerId={P(cmd,DbType.Int64,key.Id)})";
        if (includeDefault)
        {
            // The type default is stored under producer kind 0 and id 0.
            producerPredicate += " OR (ProducerKind=0 AND ProducerId=0)";
        }
        // Lock hints apply only within a transaction. Ordering by ProducerKind DESC puts a
        // producer's own row ahead of the kind 0 default. For example, key (1, 42) with both rows
        // present returns the kind 1 row, and the returned key shows which row was used.
        cmd.CommandText = $"SELECT TOP(1) * FROM dbo.TemplateDeliveryBinding {(tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE ({producerPredicate}) AND DocumentType={P(cmd,DbType.Byte,(byte)type)} ORDER BY ProducerKind DESC;";
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct))
        {
            return null;
        }

        var binding = ReadBinding(r, type);
        // RowVer is returned as base64, the same form SaveAsync and ResetAsync expect back.
        return new StoredTemplateDeliveryBinding(new TemplateProducerKey((TemplateProducerKind)(byte)r["ProducerKind"], (long)r["ProducerId"]), binding, Convert.ToBase64String((byte[])r["RowVer"]));
    }

    internal static TemplateDeliveryBinding ReadBinding(System.Data.Common.DbDataReader r, ManualTemplateDocumentKind type)
    {
        ProviderTemplateItem? item = null;
        ProviderTemplateRevision? rev = null;
        // A non-null TemplateId is taken to mean every template and revision column is filled.
        // TemplateName fills both name arguments.
        if (r["TemplateId"] is Guid tid)
        {
            var revId = (Guid)r["RevisionId"];
            item = new ProviderTemplateItem(tid, (string)r["TemplateName"],
                (string)r["TemplateName"], true, revId);
            rev = new ProviderTemplateRevision(revId,
                (int)r["RevisionNumber"], true, (string)r["SchemaJson"],
                (string)r["ManifestJson"]);
        }

        // OutputType and MappingVersion stay null when their columns hold DBNull.
        return new TemplateDeliveryBinding(type, (DocumentDeliveryMethod)(byte)r["DeliveryMethod"], item, rev,
            r["OutputType"] is DBNull ? null : (ProviderTemplateOutputType)(byte)r["OutputType"],
            r["MappingVersion"] is DBNull ? null : (string)r["MappingVersion"]);
    }

    private async Task EnsureProducerAsync(DbConnection c, DbTransaction? tx, TemplateProducerKey key, ManualTemplateDocumentKind type, CancellationToken ct)
    {
        // Type defaults have no producer row to check.
        if (key.Kind == TemplateProducerKind.TypeDefault)
        {
            return;
        }

        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"SELECT COUNT(*) FROM dbo.TemplateDeliveryProducer p WHERE {ActiveProducerSql} AND ProducerKind={P(cmd,DbType.Byte,(byte)key.Kind)} AND ProducerId={P(cmd,DbType.Int64,key.Id)} AND DocumentType={P(cmd,DbType.Byte,(byte)type)};";
        // The count is zero when the producer is missing, soft-deleted or lacks this document
        // type, and any count other than 1 throws.
        if (Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) != 1)
        {
            throw new ArgumentException("Producer does not exist or does not support this document type.");
        }
    }

    private static void ValidateKey(TemplateProducerKey key, ManualTemplateDocumentKind type)
    {
        key.Validate();
        // This rejects values cast from numbers that the enum does not define.
        if (!Enum.IsDefined(type))
        {
            throw new ArgumentException("Unknown document type.");
        }
    }
    private string P(DbCommand cmd, DbType type, object? value)
    {
        // Names come from the parameter count, p0, p1 and so on, so every call on one command adds
        // a distinct parameter. The dialect decides the placeholder text that is returned.
        var n = cmd.Parameters.Count;
        var name = "p" + n.ToString();
        dialect.AddParameter(cmd, name, n, type, value ?? DBNull.Value);
        return dialect.Marker(name, n);
    }

    public async Task<IReadOnlyList<StoredTemplateDeliveryBinding>> ReadSavedBindingsAsync(
        IReadOnlyList<TemplateProducerOption> sources,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sources);
        var keys = sources.Select(source => (source.Key, source.DocumentType)).ToArray();
        // Each key adds three parameters, so 100 keys bind at most 300. Duplicates are judged by
        // tuple equality of key and document type.
        if (keys.Length > 100
            || keys.Distinct().Count() != keys.Length)
        {
            throw new ArgumentException("A saved-binding batch must contain at most100 distinct source/document keys.", nameof(sources));
        }

        // Every key is validated before the empty check or any connection is opened.
        foreach (var (key, type) in keys)
        {
            ValidateKey(key, type);
        }

        if (keys.Length == 0)
        {
            return [];
        }

        await using var connection = await factory.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        var predicates = new List<string>();
        foreach (var (key, type) in keys)
        {
            predicates.Add(
                $"(b.ProducerKind = {P(command, DbType.Byte, (byte)key.Kind)} AND b.ProducerId = {P(command, DbType.Int64, key.Id)} AND b.DocumentType = {P(command, DbType.Byte, (byte)type)})");
        }

        // Only exact keys are matched, with no fallback to the default. Default rows (kind 0) need
        // no producer row, while every other row needs a matching producer that passes
        // ActiveProducerSql. Keys with no row are simply absent from the result, which is ordered
        // by key.
        command.CommandText = $"""
SELECT b.*
FROM dbo.TemplateDeliveryBinding b
LEFT JOIN dbo.TemplateDeliveryProducer p
    ON p.ProducerKind = b.ProducerKind AND p.ProducerId = b.ProducerId AND p.DocumentType = b.DocumentType
WHERE ({string.Join(" OR ", predicates)})
    AND (b.ProducerKind = 0 OR p.ProducerId IS NOT NULL)
    AND {ActiveProducerSql}
ORDER BY b.ProducerKind, b.ProducerId, b.DocumentType;
""";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var result = new List<StoredTemplateDeliveryBinding>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // Columns are read through Convert, so each read works as long as the stored type
            // converts.
            var key = new TemplateProducerKey(
                (TemplateProducerKind)Convert.ToByte(reader["ProducerKind"]),
                Convert.ToInt64(reader["ProducerId"]));
            var type = (ManualTemplateDocumentKind)Convert.ToByte(reader["DocumentType"]);
            result.Add(new StoredTemplateDeliveryBinding(key, ReadBinding(reader, type),
                Convert.ToBase64String((byte[])reader["RowVer"])));
        }

        return result;
    }
}
