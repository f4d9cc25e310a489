/*
 * Keeps a per-source review cursor in one dbo.SourceCursor row. LoadAsync creates that row from
 * the caller's initial cursor and coverage date if it is missing, then reads it back, including
 * its RowVer, into a TransferReviewCycle. AdvanceAsync later writes progress for that cycle only
 * if the row's RowVer still matches the one captured at load time.
 */
using System;
using System.Data;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class TransferReviewStore : ITransferReviewStore
{
    private readonly ISqlConnectionFactory _factory;
    private readonly ISqlCommandDialect _dialect;

    public TransferReviewStore(ISqlConnectionFactory factory, ISqlCommandDialect dialect)
    {
        _factory = factory;
        _dialect = dialect;
    }

    public async Task<TransferReviewCycle> LoadAsync(
        string sourceIdentity, string sourceVariant, long initialCursor,
        DateTime coverageStart, CancellationToken cancellationToken)
    {
        // The same source identity and variant always yield the same SourceCode key, so repeated
        // loads reach the same row.
        var scope = TransferSourceScope.CursorCode("TransferReview", sourceIdentity, sourceVariant);
        using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Serializable isolation plus UPDLOCK/HOLDLOCK let two concurrent first loads insert the
        // row only once.
        using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
        // The ceiling is stored as invariant text, and the coverage date keeps only its date part,
        // as yyyy-MM-dd.
        using var command = TemplateSql.Command(connection, transaction, _dialect, """
IF NOT EXISTS (SELECT 1 FROM dbo.SourceCursor WITH (UPDLOCK, HOLDLOCK) WHERE SourceCode = @Code)
    INSERT dbo.SourceCursor(SourceCode, CursorNumber1, CursorNumber2, CursorValue1, CursorValue2, UpdatedUtc)
    VALUES(@Code, @Floor, @Floor, @Ceiling, @Coverage, SYSUTCDATETIME());
SELECT CursorNumber1, CursorNumber2, CursorValue1, CursorValue2, RowVer
FROM dbo.SourceCursor WHERE SourceCode = @Code;
""", ("Code", DbType.String, scope), ("Floor", DbType.Int64, initialCursor),
            ("Ceiling", DbType.String, initialCursor.ToString(CultureInfo.InvariantCulture)),
            ("Coverage", DbType.String, coverageStart.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        TransferReviewCycle cycle;
        using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
        {
            await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            cycle = new TransferReviewCycle(scope,
                reader.GetInt64(0), reader.GetInt64(1),
                long.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
                DateTime.ParseExact(reader.GetString(3), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                (byte[])reader[4]);
        }
        // The commit runs only after the reader is disposed.
        transaction.Commit();
        return cycle;
    }

    public async Task<bool> AdvanceAsync(
        TransferReviewCycle cycle, long after, bool completed, long fastCursor, CancellationToken cancellationToken)
    {
        // For example, with Cursor 100 and Ceiling 500, an after value of 50 or 600 throws.
        if (after < cycle.Cursor || after > cycle.Ceiling)
            throw new ArgumentOutOfRangeException(nameof(after));
        using var connection = await _factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // If completed is true, Ceiling is 500 and fastCursor is 800, CursorNumber2 resets to
        // Floor and "800" is stored; otherwise after is stored and the ceiling stays 500.
        using var command = TemplateSql.Command(connection, null, _dialect, """
UPDATE dbo.SourceCursor
SET CursorNumber2 = @After, CursorValue1 = @Ceiling, UpdatedUtc = SYSUTCDATETIME()
WHERE SourceCode = @Code AND RowVer = @Version;
SELECT @@ROWCOUNT;
""", ("After", DbType.Int64, completed ? cycle.Floor : after),
            ("Ceiling", DbType.String, (completed ? Math.Max(cycle.Ceiling, fastCursor) : cycle.Ceiling).ToString(CultureInfo.InvariantCulture)),
            ("Code", DbType.String, cycle.ScopeCode), ("Version", DbType.Binary, cycle.RowVersion));
        // A stale RowVer updates zero rows and returns false.
        var rows = Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
        return rows == 1;
    }
}
