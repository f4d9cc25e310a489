/*
 * Stores and loads template delivery bindings in SQL Server, keyed by producer kind, producer id
 * and document type, through an injected connection factory and a dialect that adds parameters and
 * renders their markers. The public ReadAsync and SaveAsync open their own connection and hand off
 * to internal overloads that take a connection and an optional transaction, so other stores can
 * run them inside their own transaction. A save checks the producer, optionally checks the
 * transfer content mode, reads the current row under lock, compares row versions, writes, then
 * re-reads the row.
 */
using System.Data;
using System.Globalization;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class TemplateDeliveryBindingStore : ITemplateDeliveryBindingStore
{
    private readonly ISqlConnectionFactory factory;
    private readonly ISqlCommandDialect dialect;
    public TemplateDeliveryBindingStore(ISqlConnectionFactory factory, ISqlCommandDialect dialect)
    { this.factory = factory; this.dialect = dialect; }
    public async Task<StoredTemplateDeliveryBinding?> ReadAsync(TemplateProducerKey key, ManualTemplateDocumentKind type, bool includeDefault, CancellationToken ct)
    {
        ValidateKey(key, type);
        using var c = await factory.OpenAsync(ct).ConfigureAwait(false);
        // The producer check runs before the read and throws ArgumentException for an unknown
        // producer or document type, even when includeDefault would have found the default row.
        await EnsureProducerAsync(c, null, key, type, ct).ConfigureAwait(false); return await ReadAsync(c, null, key, type, includeDefault, ct).ConfigureAwait(false);
    }
    public async Task<StoredTemplateDeliveryBinding> SaveAsync(TemplateProducerKey key, TemplateDeliveryBinding binding, string? expectedRowVersion, CancellationToken ct)
    {
        // Only this public entry rejects rule keys; SaveInTransactionAsync still accepts them from
        // callers that already hold a transaction.
        if (key.Kind == TemplateProducerKind.DailyEntryDocumentRule)
            throw new ArgumentException("Save the rule and binding atomically through DailyEntryDocumentRuleStore.");
        // Serializable isolation plus the lock hints used in the read keep the version check and
        // the write consistent. If anything throws before Commit, the transaction is disposed
        // uncommitted.
        using var c = await factory.OpenAsync(ct).ConfigureAwait(false); using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        var result = await SaveInTransactionAsync(c, tx, key, binding, expectedRowVersion, ct).ConfigureAwait(false); tx.Commit(); return result;
    }
    internal async Task<StoredTemplateDeliveryBinding> SaveInTransactionAsync(System.Data.Common.DbConnection c, System.Data.Common.DbTransaction tx, TemplateProducerKey key, TemplateDeliveryBinding binding, string? expectedRowVersion, CancellationToken ct)
    {
        ValidateKey(key, binding.DocumentType);
        binding.Validate(key.Kind is TemplateProducerKind.Default or TemplateProducerKind.DailyEntryDocumentRule);
        // A null expectedRowVersion means the caller expects no row yet. Otherwise it must be
        // base64 of an 8-byte rowversion, which is 12 characters ending in one '='.
        byte[]? expected = null; if (expectedRowVersion != null) { expected = Convert.FromBase64String(expectedRowVersion); if (expected.Length != 8) throw new ArgumentException("Invalid rowversion."); }
        await EnsureProducerAsync(c, tx, key, binding.DocumentType, ct).ConfigureAwait(false);
        // The setting's ContentMode is read under UPDLOCK,HOLDLOCK so it cannot change before
        // commit. A missing setting row makes ExecuteScalar return null, which Convert.ToByte
        // turns into 0.
        if (binding.Method == DocumentDeliveryMethod.Transfer && key.Kind is TemplateProducerKind.AccountOperation or TemplateProducerKind.AccountGroupDelivery)
        { using var cmd = c.CreateCommand(); cmd.Transaction = tx; var table = key.Kind == TemplateProducerKind.AccountOperation ? "AccountOperationSetting" : "AccountGroupDeliverySetting"; var column = key.Kind == TemplateProducerKind.AccountOperation ? "AccountOperationSettingId" : "AccountGroupDeliverySettingId"; cmd.CommandText = $"SELECT ContentMode FROM dbo.{table} WITH(UPDLOCK,HOLDLOCK) WHERE {column}={P(cmd, DbType.Int64, key.Id)};"; TemplateTransferContent.Validate(binding, (TransferDeliveryContentMode)Convert.ToByte(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false))); }
        // includeDefault is false, so only this producer's own row counts as current, never the
        // default row.
        var current = await ReadAsync(c, tx, key, binding.DocumentType, false, ct).ConfigureAwait(false);
        // Both null leads to an insert. A stored row with a null expected value, or any differing
        // base64 string, is a conflict.
        if (current?.RowVersion != expectedRowVersion) throw new TemplateBindingConcurrencyException();
        using var w = c.CreateCommand(); w.Transaction = tx;
        // cols and vals must stay in the same order, because the UPDATE pairs them with Zip.
        var cols = new[] { "DeliveryMethod", "TemplateId", "RevisionId", "RevisionNumber", "TemplateName", "OutputType", "MappingVersion", "SchemaJson", "ManifestJson" };
        var vals = new[] { P(w,DbType.Byte,(byte)binding.Method), P(w,DbType.Guid,binding.Template?.Id), P(w,DbType.Guid,binding.Revision?.Id), P(w,DbType.Int32,binding.Revision?.RevisionNumber), P(w,DbType.String,binding.Template?.Name), P(w,DbType.Byte,binding.Output is null ? null : (byte)binding.Output), P(w,DbType.String,binding.MappingVersion), P(w,DbType.String,binding.Revision?.VariablesSchemaJson), P(w,DbType.String,binding.Revision?.ContentManifestJson) };
        // UpdatedUtc takes server UTC time. The key columns are written only on insert.
        if (current is null) w.CommandText = $"INSERT dbo.TemplateDeliveryBinding({string.Join(",",cols)},ProducerKind,ProducerId,DocumentType,UpdatedUtc) VALUES({string.Join(",",vals)},{P(w,DbType.Byte,(byte)key.Kind)},{P(w,DbType.Int64,key.Id)},{P(w,DbType.Byte,(byte)binding.DocumentType)},SYSUTCDATETIME());";
        else w.CommandText = $"UPDATE dbo.TemplateDeliveryBinding SET {string.Join(",", cols.Zip(vals,(a,b)=>a+"="+b))},UpdatedUtc=SYSUTCDATETIME() WHERE ProducerKind={P(w,DbType.Byte,(byte)key.Kind)} AND ProducerId={P(w,DbType.Int64,key.Id)} AND DocumentType={P(w,DbType.Byte,(byte)binding.DocumentType)} AND RowVer={P(w,DbType.Binary,expected)};";
        // Any affected-row count other than 1 is treated as a concurrency conflict.
        if (await w.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1) throw new TemplateBindingConcurrencyException();
        // The re-read returns the new RowVer for the caller's next save. A null result would mean
        // the row vanished inside the transaction.
        return await ReadAsync(c, tx, key, binding.DocumentType, false, ct).ConfigureAwait(false) ?? throw new InvalidOperationException();
    }
    internal async Task<StoredTemplateDeliveryBinding?> ReadAsync(System.Data.Common.DbConnection c, System.Data.Common.DbTransaction? tx, TemplateProducerKey key, ManualTemplateDocumentKind type, bool includeDefault, CancellationToken ct)
    {
        using var cmd = c.CreateCommand(); cmd.Transaction = tx;
        var where = $"(ProducerKind={P(cmd,DbType.Byte,(byte)key.Kind)} AND ProducerId={P(cmd,DbType.Int64,key.Id)})";
        // The default binding is the row with ProducerKind=0 and ProducerId=0.
        if (includeDefault) where += " OR (ProducerKind=0 AND ProducerId=0)";
        // Lock hints are added only inside a transaction. ORDER BY ProducerKind DESC puts a
        // producer's own row ahead of the default row; for example, with matching rows of kind 2
        // and kind 0, the kind 2 row is returned.
        cmd.CommandText = $"SELECT TOP(1) * FROM dbo.TemplateDeliveryBinding {(tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE ({where}) AND DocumentType={P(cmd,DbType.Byte,(byte)type)} ORDER BY ProducerKind DESC;";
        using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await r.ReadAsync(ct).ConfigureAwait(false)) return null;
        // The returned key comes from the row, so a fallback to the default yields the default
        // key, not the requested one.
        var b = ReadBinding(r, type); return new StoredTemplateDeliveryBinding(new(((TemplateProducerKind)(byte)r["ProducerKind"]), (long)r["ProducerId"]), b, Convert.ToBase64String((byte[])r["RowVer"]));
    }
    internal static TemplateDeliveryBinding ReadBinding(System.Data.Common.DbDataReader r, ManualTemplateDocumentKind type)
    {
        // Revision columns are cast without DBNull checks, so they must be non-null whenever
        // TemplateId is. TemplateName fills two constructor arguments.
        ProviderTemplateItem? template=null; ProviderTemplateRevision? revision=null; if(r["TemplateId"] is Guid tid){var rid=(Guid)r["RevisionId"]; template=new(tid,(string)r["TemplateName"],(string)r["TemplateName"],true,rid); revision=new(rid,(int)r["RevisionNumber"],true,(string)r["SchemaJson"],(string)r["ManifestJson"]);}
        return new TemplateDeliveryBinding(type,(DocumentDeliveryMethod)(byte)r["DeliveryMethod"],template,revision,r["OutputType"] is DBNull?null:(ProviderTemplateOutputType)(byte)r["OutputType"],r["MappingVersion"] is DBNull?null:(string)r["MappingVersion"]);
    }
    private async Task EnsureProducerAsync(System.Data.Common.DbConnection c, System.Data.Common.DbTransaction? tx, TemplateProducerKey key, ManualTemplateDocumentKind type, CancellationToken ct)
    { if (key.Kind == TemplateProducerKind.Default) return; using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText=$"SELECT COUNT(*) FROM dbo.TemplateDeliveryProducer WHERE ProducerKind={P(cmd,DbType.Byte,(byte)key.Kind)} AND ProducerId={P(cmd,DbType.Int64,key.Id)} AND DocumentType={P(cmd,DbType.Byte,(byte)type)};"; if (Convert.ToInt32(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false))!=1) throw new ArgumentException("Producer does not exist or does not support this document type."); }
    private static void ValidateKey(TemplateProducerKey key, ManualTemplateDocumentKind type){key.Validate(); if(!Enum.IsDefined(typeof(ManualTemplateDocumentKind),type)) throw new ArgumentException("Unknown document type.");}
    /// <summary>
    /// Parameter names follow the current count (p0, p1, …), so markers appear in call order. The
    /// dialect decides the marker text, and a null value is sent as DBNull.
    /// </summary>
    private string P(System.Data.Common.DbCommand cmd, DbType type, object? value){int i=cmd.Parameters.Count;var n="p"+i.ToString(CultureInfo.InvariantCulture);dialect.AddParameter(cmd,n,i,type,value??DBNull.Value);return dialect.Marker(n,i);}
}
