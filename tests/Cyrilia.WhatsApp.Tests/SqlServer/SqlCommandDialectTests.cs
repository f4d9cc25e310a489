/*
 * Checks the two parameter dialects that commands are built with. One binds parameters by name
 * with an "@" marker for SqlClient. The other uses "?" markers for ODBC and orders parameters by
 * ordinal, not by the order they are added. Both store a null value as DBNull.
 */
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using Cyrilia.WhatsApp.Infrastructure.SqlServer.Connections;
using Microsoft.Data.SqlClient;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.SqlServer;

public class SqlCommandDialectTests
{
    [Fact]
    public void Named_dialect_marks_and_binds_by_name()
    {
        var dialect = new NamedSqlCommandDialect();
        using var command = new SqlCommand();
        // The int64 value and its DbType are kept as given.
        dialect.AddParameter(command, "Id", 0, DbType.Int64, 5L);
        // A null value must reach the command as DBNull.Value, not null.
        dialect.AddParameter(command, "Name", 1, DbType.String, null);

        Assert.Equal("@Id", dialect.Marker("Id", 0));
        Assert.Equal(["@Id", "@Name"], command.Parameters.Cast<DbParameter>().Select(p => p.ParameterName));
        Assert.Equal(DbType.Int64, command.Parameters[0].DbType);
        Assert.Equal(5L, command.Parameters[0].Value);
        Assert.Equal(DbType.String, command.Parameters[1].DbType);
        Assert.Equal(DBNull.Value, command.Parameters[1].Value);
    }

    [Fact]
    public void Positional_dialect_marks_with_question_mark_and_orders_by_ordinal()
    {
        var dialect = new PositionalOdbcCommandDialect();
        using var command = new OdbcCommand();
        // Added out of order on purpose: ordinal 1 first, then ordinal 0.
        dialect.AddParameter(command, "Second", 1, DbType.String, "x");
        dialect.AddParameter(command, "First", 0, DbType.Int32, null);

        Assert.Equal("?", dialect.Marker("First", 0));
        // The parameter with ordinal 0 ends up first, because ODBC binds "?" markers by position.
        Assert.Equal(["First", "Second"], command.Parameters.Cast<DbParameter>().Select(p => p.ParameterName));
        Assert.Equal(DbType.Int32, command.Parameters[0].DbType);
        Assert.Equal(DBNull.Value, command.Parameters[0].Value);
        Assert.Equal(DbType.String, command.Parameters[1].DbType);
        Assert.Equal("x", command.Parameters[1].Value);
    }
}
