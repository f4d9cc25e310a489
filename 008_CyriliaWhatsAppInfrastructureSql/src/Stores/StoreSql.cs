/*
 * Thin wrappers that run one command built by TemplateSql.Command and return its result, plus
 * extension methods that read a named column of the current reader row with DBNull mapped to null.
 * ListAsync, ScalarAsync and ExecuteAsync each come in two forms. One runs on a caller's open
 * connection and optional transaction. The other opens its own connection from the factory,
 * delegates to the first form without a transaction, and disposes the connection afterwards.
 * Column conversions use the invariant culture.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// One-statement helpers over TemplateSql for the stores in this folder, and typed column reads
/// where DBNull becomes null.
/// </summary>
internal static class StoreSql
{
    /// <summary>
    /// The map is called once per row while the reader sits on that row, so it must read what it
    /// needs and not keep the reader. An empty result gives an empty list.
    /// </summary>
    internal static async Task<List<T>> ListAsync<T>(DbConnection connection, DbTransaction? transaction, ISqlCommandDialect dialect,
        string sql, Func<DbDataReader, T> map, CancellationToken ct, params (string Name, DbType Type, object? Value)[] parameters)
    {
        // The command and the reader are disposed when the method returns or fails, after every
        // row has been read.
        using var command = TemplateSql.Command(connection, transaction, dialect, sql, parameters);
        using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var list = new List<T>();
        while (await reader.ReadAsync(ct).ConfigureAwait(false)) list.Add(map(reader));
        return list;
    }

    internal static async Task<List<T>> ListAsync<T>(ISqlConnectionFactory factory, ISqlCommandDialect dialect,
        string sql, Func<DbDataReader, T> map, CancellationToken ct, params (string Name, DbType Type, object? Value)[] parameters)
    {
        // The connection is opened for this call only and is disposed once the rows are in the
        // list, so two calls of this form never share a connection or a transaction.
        await using var connection = await factory.OpenAsync(ct).ConfigureAwait(false);
        return await ListAsync(connection, null, dialect, sql, map, ct, parameters).ConfigureAwait(false);
    }

    internal static async Task<object?> ScalarAsync(DbConnection connection, DbTransaction? transaction, ISqlCommandDialect dialect,
        string sql, CancellationToken ct, params (string Name, DbType Type, object? Value)[] parameters)
    {
        using var command = TemplateSql.Command(connection, transaction, dialect, sql, parameters);
        // ExecuteScalarAsync gives the first column of the first row, or null when the result has
        // no row.
        var value = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // DBNull is turned into null, so callers test a single empty case.
        return value is DBNull ? null : value;
    }

    internal static async Task<object?> ScalarAsync(ISqlConnectionFactory factory, ISqlCommandDialect dialect,
        string sql, CancellationToken ct, params (string Name, DbType Type, object? Value)[] parameters)
    {
        await using var connection = await factory.OpenAsync(ct).ConfigureAwait(false);
        return await ScalarAsync(connection, null, dialect, sql, ct, parameters).ConfigureAwait(false);
    }

    internal static async Task<int> ExecuteAsync(DbConnection connection, DbTransaction? transaction, ISqlCommandDialect dialect,
        string sql, CancellationToken ct, params (string Name, DbType Type, object? Value)[] parameters)
    {
        using var command = TemplateSql.Command(connection, transaction, dialect, sql, parameters);
        // Returns the rows-affected count that the provider reports; the route store compares it
        // with 1.
        return await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    internal static async Task<int> ExecuteAsync(ISqlConnectionFactory factory, ISqlCommandDialect dialect,
        string sql, CancellationToken ct, params (string Name, DbType Type, object? Value)[] parameters)
    {
        await using var connection = await factory.OpenAsync(ct).ConfigureAwait(false);
        return await ExecuteAsync(connection, null, dialect, sql, ct, parameters).ConfigureAwait(false);
    }

    /// <summary>
    /// Each reader looks the column up by name through the reader's indexer.
    /// </summary>
    internal static string? Str(this DbDataReader r, string name) => r[name] is DBNull ? null : Convert.ToString(r[name], CultureInfo.InvariantCulture);
    internal static long? Long(this DbDataReader r, string name) => r[name] is DBNull ? null : Convert.ToInt64(r[name], CultureInfo.InvariantCulture);
    internal static int? Int(this DbDataReader r, string name) => r[name] is DBNull ? null : Convert.ToInt32(r[name], CultureInfo.InvariantCulture);
    internal static byte? Byte(this DbDataReader r, string name) => r[name] is DBNull ? null : Convert.ToByte(r[name], CultureInfo.InvariantCulture);
    /// <summary>
    /// Unlike the other readers, Bool has no null result: a NULL column reads as false.
    /// </summary>
    internal static bool Bool(this DbDataReader r, string name) => r[name] is not DBNull && Convert.ToBoolean(r[name], CultureInfo.InvariantCulture);
    internal static decimal? Dec(this DbDataReader r, string name) => r[name] is DBNull ? null : Convert.ToDecimal(r[name], CultureInfo.InvariantCulture);
    /// <summary>
    /// The kind is set to Utc without shifting the time, so the column must already hold UTC.
    /// </summary>
    internal static DateTime? Utc(this DbDataReader r, string name) =>
        r[name] is DBNull ? null : DateTime.SpecifyKind(Convert.ToDateTime(r[name], CultureInfo.InvariantCulture), DateTimeKind.Utc);
    /// <summary>
    /// The value is cast directly, so the column has to hold bytes.
    /// </summary>
    internal static byte[]? Bytes(this DbDataReader r, string name) => r[name] is DBNull ? null : (byte[])r[name];
    /// <summary>
    /// A Guid value is returned as it is. Any other value is turned into a string and parsed, which
    /// throws when the text is not a Guid.
    /// </summary>
    internal static Guid? Guid(this DbDataReader r, string name) => r[name] switch
    {
        DBNull => null,
        System.Guid value => value,
        var value => System.Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!)
    };
}
