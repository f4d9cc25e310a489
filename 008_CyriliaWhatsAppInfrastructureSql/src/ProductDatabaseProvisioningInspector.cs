/*
 * Sends one command that returns two result sets on a single connection. The first result set
 * holds server, database and login facts. The second comes from the shared schema-version query.
 * Both are read in order into one provisioning snapshot.
 */
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Reads, without changing anything, which server and database the connection reached, whether it
/// is empty or already a Product database, and the rights of the current login.
/// </summary>
public sealed class ProductDatabaseProvisioningInspector(ISqlConnectionFactory factory)
{
    public async Task<ProductDatabaseProvisioningState> ReadAsync(CancellationToken cancellationToken)
    {
        await using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Returns one row with six values: server name, database name and id, the number of user
        // tables (is_ms_shipped = 0), 1 when updateability is READ_WRITE, and 1 for db_owner
        // membership. A NULL from IS_ROLEMEMBER becomes 0.
        command.CommandText = """
SELECT CONVERT(nvarchar(128), SERVERPROPERTY('ServerName')), DB_NAME(), DB_ID(),
    (SELECT COUNT(*) FROM sys.tables WHERE is_ms_shipped = 0),
    CASE WHEN CONVERT(nvarchar(60), DATABASEPROPERTYEX(DB_NAME(), 'Updateability')) = N'READ_WRITE' THEN 1 ELSE 0 END,
    ISNULL(IS_ROLEMEMBER('db_owner'), 0);
""" + ProductSchemaStateProvider.VersionSql;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        string server = Convert.ToString(reader[0]) ?? "", database = Convert.ToString(reader[1]) ?? "";
        int databaseId = Convert.ToInt32(reader[2]), tables = Convert.ToInt32(reader[3]);
        bool readWrite = Convert.ToInt32(reader[4]) == 1, owner = Convert.ToInt32(reader[5]) == 1;
        // Moves to the result set appended from VersionSql. A missing dbo.ProductSchemaVersion
        // yields NULL, which stays a null schema here instead of becoming 0.
        await reader.NextResultAsync(cancellationToken).ConfigureAwait(false);
        await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        int? schema = reader.IsDBNull(0) ? null : Convert.ToInt32(reader[0]);
        return new ProductDatabaseProvisioningState(server, database, databaseId, schema, tables, readWrite, owner);
    }
}
