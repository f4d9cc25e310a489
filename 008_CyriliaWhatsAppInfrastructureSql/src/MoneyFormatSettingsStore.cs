/*
 * Keeps the money formatting options as one JSON row in dbo.ProductSetting and returns them with
 * that row's RowVer for optimistic concurrency. A read returns the defaults and a null row version
 * when the row is missing. A save checks permission and validates its inputs. Then, in one
 * serializable transaction, it locks the row, compares RowVer with the caller's value, inserts or
 * updates the JSON and writes an audit event. When the versions disagree it returns false without
 * writing.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Formatting;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;
public sealed class MoneyFormatSettingsStore:IMoneyFormatSettingsStore
{
    /// <summary>
    /// The single setting row key; reads and saves address only this row.
    /// </summary>
    private const string SettingKey="MoneyFormatting.Options";
    private readonly ISqlConnectionFactory _connectionFactory;
    private readonly ISqlCommandDialect _dialect;
    private readonly IOperationalAuthorizationPolicy _authorization;
    public MoneyFormatSettingsStore(ISqlConnectionFactory connectionFactory,ISqlCommandDialect dialect,IOperationalAuthorizationPolicy authorization)
    {
        _connectionFactory=connectionFactory;_dialect=dialect;_authorization=authorization;
    }
    public async Task<MoneyFormatSettingsSnapshot> ReadAsync(CancellationToken cancellationToken)
    {
        using var connection=await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var command=TemplateSql.Command(connection,null,_dialect,"SELECT SettingValue, RowVer\nFROM dbo.ProductSetting\nWHERE SettingKey = @Key;",
            ("Key",DbType.String,SettingKey));
        using var reader=await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // A missing row gives the defaults and a null row version, which SaveAsync must receive
        // back in order to insert the first row.
        if(!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))return new MoneyFormatSettingsSnapshot(MoneyFormatOptions.Default,null);
        return new MoneyFormatSettingsSnapshot(
            MoneyFormatOptions.FromJson(reader.IsDBNull(0)?null:reader.GetString(0)),
            (byte[])reader[1]);
    }
    public async Task<bool> SaveAsync(MoneyFormatOptions options,byte[]? expectedRowVersion,string operatorName,CancellationToken cancellationToken)
    {
        DemandEdit();
        options.Validate();
        // A null expected version means the caller saw no row; a non-null one must be an 8-byte
        // rowversion.
        if(expectedRowVersion is not null&&expectedRowVersion.Length!=8)throw new ArgumentException("Invalid row version.",nameof(expectedRowVersion));
        if(string.IsNullOrWhiteSpace(operatorName)||operatorName.Length>250)throw new ArgumentException("Invalid operator name.",nameof(operatorName));
        var json=JsonSerializer.Serialize(options);
        using var connection=await _connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var transaction=connection.BeginTransaction(IsolationLevel.Serializable);
        using var current=TemplateSql.Command(connection,transaction,_dialect,"SELECT RowVer\nFROM dbo.ProductSetting WITH (UPDLOCK, HOLDLOCK)\nWHERE SettingKey = @Key;",
            ("Key",DbType.String,SettingKey));
        var stored=await current.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as byte[];
        // With no row and a null expected version, the save goes on to insert. No row but a
        // version given, a row but null given, or differing bytes all roll back and return false;
        // for example, a caller holding a RowVer from before another save gets false.
        if(stored is null?expectedRowVersion is not null:expectedRowVersion is null||!stored.AsSpan().SequenceEqual(expectedRowVersion)){transaction.Rollback();return false;}
        // Permission is checked again while the row lock is held; a failure here throws and the
        // transaction is never committed.
        DemandEdit();
        var sql=stored is null?"INSERT dbo.ProductSetting(SettingKey, SettingValue, UpdatedUtc)\nVALUES(@Key, @Value, SYSUTCDATETIME());":
            "UPDATE dbo.ProductSetting\nSET SettingValue = @Value, UpdatedUtc = SYSUTCDATETIME()\nWHERE SettingKey = @Key;";
        using(var save=TemplateSql.Command(connection,transaction,_dialect,sql,("Key",DbType.String,SettingKey),("Value",DbType.String,json)))
            await save.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // The audit event stores the full saved JSON and commits together with the change, so
        // neither is written without the other.
        using var audit=TemplateSql.Command(connection,transaction,_dialect,"INSERT dbo.OperatorAuditEvent(\n    EventType, EntityType, EntityId, OperatorName, SafeMetadata, CreatedUtc)\nVALUES(\n    N'MoneyFormatSettingsChanged', N'ProductSetting', @Key, @Operator, @Metadata, SYSUTCDATETIME());",
            ("Key",DbType.String,SettingKey),("Operator",DbType.String,operatorName),("Metadata",DbType.String,json));
        await audit.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        transaction.Commit();return true;
    }
    /// <summary>
    /// Editing money formatting requires the ManageTemplates operation; a denial throws rather than
    /// returning false.
    /// </summary>
    private void DemandEdit(){if(!_authorization.Authorize(OperationalOperation.ManageTemplates).Allowed)throw new UnauthorizedAccessException("Template settings permission is required.");}
}
