using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.Connections;

/// <summary>
/// Opens System.Data.Odbc connections (CYRILIA_SQL_DRIVER=Odbc).
/// </summary>
public sealed class OdbcConnectionFactory(string connectionString) : ISqlConnectionFactory
{
    public async ValueTask<DbConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new OdbcConnection(connectionString);
        try { await connection.OpenAsync(cancellationToken).ConfigureAwait(false); }
        catch { await connection.DisposeAsync().ConfigureAwait(false); throw; }
        return connection;
    }
}

/// <summary>
/// Positional markers: every marker is "?", and ODBC binds parameters by position, so each one is
/// placed at its ordinal.
/// </summary>
public sealed class PositionalOdbcCommandDialect : ISqlCommandDialect
{
    public string Marker(string logicalName, int ordinal) => "?";

    public void AddParameter(DbCommand command, string logicalName, int ordinal, DbType dbType, object? value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = logicalName;
        parameter.DbType = dbType;
        parameter.Value = value ?? DBNull.Value;
        command.Parameters.Insert(Math.Min(ordinal, command.Parameters.Count), parameter);
    }
}
