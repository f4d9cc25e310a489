/*
 * Builds a command on the given connection and transaction from SQL written with @Name
 * placeholders, replacing each with the dialect's marker and adding the matching parameter.
 */
namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

using System.Data;
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Ports;
using System.Text.RegularExpressions;

internal static class TemplateSql
{
    internal static DbCommand Command(DbConnection connection, DbTransaction? transaction, ISqlCommandDialect dialect,
        string sql, params (string Name, DbType Type, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        var index = 0;
        var markers = new Dictionary<string, string>(StringComparer.Ordinal);
        // Placeholders without a matching parameter stay as written. Named markers are reused for
        // repeated names, but with "?" each occurrence adds its own parameter at the next index.
        // Null values are sent as DBNull.
        command.CommandText = Regex.Replace(sql, "@[A-Za-z][A-Za-z0-9_]*", match => {
            var name = match.Value[1..];
            var item = parameters.FirstOrDefault(x => x.Name == name);
            if (item.Name is null) return match.Value;
            var marker = dialect.Marker(name, index);
            if (marker != "?" && markers.TryGetValue(name, out var previous)) return previous;
            dialect.AddParameter(command, name, index++, item.Type, item.Value ?? DBNull.Value);
            markers[name] = marker;
            return marker;
        });
        return command;
    }
}
