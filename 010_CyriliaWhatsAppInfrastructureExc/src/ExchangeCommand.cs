using System.Data;
using System.Globalization;
using System.Data.Common;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.Exchange;

/// <summary>
/// Shared command and row helpers for the Exchange readers. Parameters are added in marker
/// ordinal order, so positional dialects bind them correctly.
/// </summary>
internal static class ExchangeCommand
{
    /// <summary>
    /// The document filter for an allowed list of markers. An empty list matches no row, since
    /// "IN ()" is not valid SQL.
    /// </summary>
    internal static string DocumentFilter(string column, IReadOnlyList<string> markers) =>
        markers.Count == 0 ? " AND 1 = 0" : " AND " + column + " IN (" + string.Join(",", markers) + ")";

    internal static DbCommand Create(
        DbConnection connection,
        ISqlCommandDialect dialect,
        string sql,
        IReadOnlyList<(string Name, DbType Type, object? Value)> parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = 30;
        for (var i = 0; i < parameters.Count; i++)
        {
            dialect.AddParameter(command, parameters[i].Name, i, parameters[i].Type, parameters[i].Value);
        }
        return command;
    }

    /// <summary>
    /// The source identity the account bindings are stamped with.
    /// </summary>
    internal static string SourceIdentity(DbConnection connection) =>
        AccountSourceIdentity.Derive(connection.DataSource, connection.Database, AccountSourceIdentity.AccountSchema);

    internal static long Int64(DbDataReader reader, string column) => NullableInt64(reader, column) ?? 0;

    internal static long? NullableInt64(DbDataReader reader, string column) =>
        reader[column] is DBNull ? null : Convert.ToInt64(reader[column], CultureInfo.InvariantCulture);

    internal static decimal Decimal(DbDataReader reader, string column) => NullableDecimal(reader, column) ?? 0;

    internal static decimal? NullableDecimal(DbDataReader reader, string column) =>
        reader[column] is DBNull ? null : Convert.ToDecimal(reader[column], CultureInfo.InvariantCulture);

    internal static string Text(DbDataReader reader, string column) => NullableText(reader, column) ?? string.Empty;

    internal static string? NullableText(DbDataReader reader, string column) =>
        reader[column] is DBNull ? null : Convert.ToString(reader[column], CultureInfo.InvariantCulture);

    internal static DateTime? NullableDateTime(DbDataReader reader, string column) =>
        reader[column] is DBNull ? null : Convert.ToDateTime(reader[column], CultureInfo.InvariantCulture);
}

/// <summary>
/// Parameters in marker order: Add returns the marker for the next ordinal.
/// </summary>
internal sealed class ExchangeParameters(ISqlCommandDialect dialect) : List<(string Name, DbType Type, object? Value)>
{
    internal string Add(string name, DbType type, object? value)
    {
        var marker = dialect.Marker(name, Count);
        Add((name, type, value));
        return marker;
    }

    /// <summary>
    /// Account filter on detail alias d; with detailed accounts the id also matches DetailedAccountID.
    /// </summary>
    internal string AccountFilter(bool detailedAccounts, long accountId, string suffix = "") => detailedAccounts
        ? "(d.AccountID = " + Add("AccountId" + suffix, DbType.Int64, accountId)
            + " OR d.DetailedAccountID = " + Add("DetailedAccountId" + suffix, DbType.Int64, accountId) + ")"
        : "d.AccountID = " + Add("AccountId" + suffix, DbType.Int64, accountId);
}
