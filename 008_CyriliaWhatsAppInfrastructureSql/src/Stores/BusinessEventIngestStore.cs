/*
 * Stores one incoming business event and advances its source's cursor in a single transaction. One
 * SQL batch inserts the snapshot and the event only when no event has the same key. It then moves
 * the cursor only to a later position, creates the cursor row if the source has none, and returns
 * whether the event was inserted along with the cursor position now stored.
 */
using System.Data;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Inserts the event (with its snapshot) unless its BusinessEventKey exists, and moves the source
/// cursor forward in the same transaction; the cursor never moves back.
/// </summary>
public sealed class BusinessEventIngestStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IBusinessEventIngestStore
{
    /// <summary>
    /// Cursor positions compare as a pair, first number then second. For example, (5, 9) moves to
    /// (6, 0) or (5, 10), but not to (5, 3), which leaves the cursor at (5, 9).
    /// </summary>
    public async Task<IngestResult> PersistAndAdvanceAsync(PreparedBusinessEvent businessEvent, CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Serializable isolation together with UPDLOCK, HOLDLOCK on the key check keeps two
        // ingests of the same key from both passing the NOT EXISTS test.
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);
        // Inside the batch, SCOPE_IDENTITY is the id of the snapshot just inserted, which links
        // the event to its snapshot. By the final SELECT the cursor row exists, so [0] finds a
        // row.
        var result = (await StoreSql.ListAsync(connection, transaction, dialect, """
DECLARE @Inserted bit = 0;
IF NOT EXISTS (SELECT 1 FROM dbo.BusinessEvent WITH (UPDLOCK, HOLDLOCK) WHERE BusinessEventKey = @Key)
BEGIN
    INSERT dbo.BusinessDocumentSnapshot(SnapshotVersion, PayloadText, PayloadHash) VALUES(@Version, @Payload, @Hash);
    INSERT dbo.BusinessEvent(EventType, SourceCode, SourcePrimaryId, BusinessEventKey, BusinessDocumentSnapshotId, State)
    VALUES(@Type, @Source, @Primary, @Key, SCOPE_IDENTITY(), 0);
    SET @Inserted = 1;
END;
UPDATE dbo.SourceCursor WITH (UPDLOCK, HOLDLOCK) SET CursorNumber1 = @Number1, CursorNumber2 = @Number2, UpdatedUtc = SYSUTCDATETIME()
WHERE SourceCode = @Source AND (CursorNumber1 < @Number1 OR (CursorNumber1 = @Number1 AND CursorNumber2 < @Number2));
IF NOT EXISTS (SELECT 1 FROM dbo.SourceCursor WHERE SourceCode = @Source)
    INSERT dbo.SourceCursor(SourceCode, CursorNumber1, CursorNumber2, UpdatedUtc) VALUES(@Source, @Number1, @Number2, SYSUTCDATETIME());
SELECT @Inserted Inserted, CursorNumber1, CursorNumber2 FROM dbo.SourceCursor WHERE SourceCode = @Source;
""", r => new IngestResult(r.Bool("Inserted"), new SourceCursorPosition(r.Long("CursorNumber1")!.Value, r.Long("CursorNumber2")!.Value)),
            cancellationToken,
            ("Key", DbType.Binary, businessEvent.BusinessEventKey), ("Version", DbType.Int32, businessEvent.SnapshotVersion),
            ("Payload", DbType.String, businessEvent.SnapshotPayload), ("Hash", DbType.Binary, businessEvent.SnapshotHash),
            ("Type", DbType.String, businessEvent.EventType), ("Source", DbType.String, businessEvent.SourceCode),
            ("Primary", DbType.String, businessEvent.SourcePrimaryId), ("Number1", DbType.Int64, businessEvent.Cursor.Number1),
            ("Number2", DbType.Int64, businessEvent.Cursor.Number2)).ConfigureAwait(false))[0];
        // Commit happens only after the result is read, so the event, the snapshot and the cursor
        // change together or not at all.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }
}
