/*
 * Reports the current Product schema version as the highest recorded VersionNo, using one scalar
 * query.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Updates;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Reads the highest version in dbo.ProductSchemaVersion; a database without that table is at 0.
/// </summary>
public sealed class ProductSchemaStateProvider(ISqlConnectionFactory factory) : IProductSchemaStateProvider
{
    /// <summary>
    /// Also appended by ProductDatabaseProvisioningInspector to its own batch. MAX over an existing
    /// but empty table returns NULL as well.
    /// </summary>
    internal const string VersionSql = """
IF OBJECT_ID(N'dbo.ProductSchemaVersion', N'U') IS NULL SELECT CAST(NULL AS int);
ELSE SELECT MAX(VersionNo) FROM dbo.ProductSchemaVersion;
""";

    public async Task<ProductSchemaState> ReadAsync(CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = VersionSql;
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // NULL, from a missing table or an empty one, maps to version 0.
        return new ProductSchemaState(value is null or DBNull ? 0 : Convert.ToInt32(value));
    }
}
