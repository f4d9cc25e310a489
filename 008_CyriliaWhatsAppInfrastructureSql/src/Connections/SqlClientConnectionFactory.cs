/*
 * Opens SQL Server connections through Microsoft.Data.SqlClient and writes parameters as named "@"
 * markers, so the name in the SQL text and the name in the parameter collection are the same
 * string.
 */
using System.Data;
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Ports;
using Microsoft.Data.SqlClient;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.Connections;

/// <summary>
/// Opens Microsoft.Data.SqlClient connections (CYRILIA_SQL_DRIVER=SqlClient, the default).
/// </summary>
public sealed class SqlClientConnectionFactory(string connectionString) : ISqlConnectionFactory
{
    public async ValueTask<DbConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqlConnection(connectionString);
        // If opening fails or is cancelled, the connection is disposed before the exception is
        // rethrown, so the caller gets either an open connection or an exception.
        try { await connection.OpenAsync(cancellationToken).ConfigureAwait(false); }
        catch { await connection.DisposeAsync().ConfigureAwait(false); throw; }
        return connection;
    }
}

/// <summary>
/// Named markers: logical name "Id" is written and bound as "@Id".
/// </summary>
public sealed class NamedSqlCommandDialect : ISqlCommandDialect
{
    public string Marker(string logicalName, int ordinal) => "@" + logicalName;

    public void AddParameter(DbCommand command, string logicalName, int ordinal, DbType dbType, object? value)
    {
        var parameter = command.CreateParameter();
        // Reusing Marker keeps binding and SQL text in step: logical name "Key" is bound as
        // "@Key", and ordinal plays no part.
        parameter.ParameterName = Marker(logicalName, ordinal);
        parameter.DbType = dbType;
        parameter.Value = value ?? DBNull.Value;
        // Appended in call order; binding is by name, so the order does not matter.
        command.Parameters.Add(parameter);
    }
}
