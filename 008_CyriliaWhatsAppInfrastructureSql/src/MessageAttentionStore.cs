/*
 * Records an operator's review or reopening of messages that need attention. A batch of at most
 * 500 changes is validated, then handled inside one serializable transaction. For each message,
 * one T-SQL batch confirms the message is still in the same state episode, checks the expected
 * review version, inserts or updates the review row and writes an audit event. The result counts
 * how many changes were applied and how many were skipped.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Messages;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

public sealed class MessageAttentionStore(
    ISqlConnectionFactory connectionFactory,
    ISqlCommandDialect dialect) : IMessageAttentionStore
{
    public async Task<MessageAttentionUpdateResult> SetReviewAsync(
        IReadOnlyList<MessageAttentionChange> changes, bool reviewed, string operatorName,
        string? note, CancellationToken cancellationToken)
    {
        if (changes is null) throw new ArgumentNullException(nameof(changes));
        if (changes.Count > 500) throw new ArgumentException("At most 500 messages can be reviewed together.", nameof(changes));
        if (string.IsNullOrWhiteSpace(operatorName) || operatorName.Trim().Length > 250)
            throw new ArgumentException(
                "An operator name of at most 250 characters is required.", nameof(operatorName));
        // A blank note becomes null and is stored as DBNull. The length check applies to the
        // trimmed text.
        note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        if (note?.Length > 500) throw new ArgumentException("Review notes cannot exceed 500 characters.", nameof(note));
        // Duplicate message ids are rejected outright, since the batch below handles each id only
        // once per version.
        if (changes.Any(x => x.MessageId <= 0 || x.AttemptCount < 0 || x.ReviewVersion < 0) ||
            changes.Select(x => x.MessageId).Distinct().Count() != changes.Count)
            throw new ArgumentException("Review selections must contain unique valid message identities and versions.",
                nameof(changes));
        // An empty batch returns without opening a connection.
        if (changes.Count == 0) return new(0, 0);

        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var transaction = (DbTransaction)connection.BeginTransaction(IsolationLevel.Serializable);
        int updated = 0;
        // Processing in ascending id order takes row locks in the same order across concurrent
        // batches.
        foreach (var change in changes.OrderBy(x => x.MessageId))
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            var definitions = new[]
            {
                ("Id",DbType.Int64,(object)change.MessageId),
                ("EpisodeUtc",DbType.String,(object)change.StateChangedUtc.ToString("yyyy-MM-ddTHH:mm:ss.fff",
                System.Globalization.CultureInfo.InvariantCulture)),
                ("Attempts",DbType.Int32,(object)change.AttemptCount),
                ("Version",DbType.Int64,(object)change.ReviewVersion),("Reviewed",DbType.Boolean,(object)reviewed),
                ("Operator",DbType.String,operatorName.Trim()),("Note",DbType.String,(object?)note ?? DBNull.Value)
            };
            var names = definitions.Select((value, index) => dialect.Marker(value.Item1, index)).ToArray();
            // SELECT 0 means the change is skipped, either because the message left states 6, 7 or
            // 10, moved to another episode or attempt count, or because the version is out of
            // date. A missing review row counts as version 0. Expected 0 inserts the row with
            // VersionNo 1. Expected 3 against a current 3 updates it to 4, and the audit event
            // records ReviewVersion=4.
            command.CommandText = $"""
SET NOCOUNT ON;
DECLARE @Id bigint={names[0]}, @EpisodeUtc datetime2(3)=CONVERT(datetime2(3),{names[1]},126),
        @Attempts int={names[2]}, @ExpectedVersion bigint={names[3]},
        @Reviewed bit={names[4]}, @Operator nvarchar(250)={names[5]},
        @Note nvarchar(500)={names[6]};
DECLARE @State tinyint, @CurrentVersion bigint, @Now datetime2(3)=SYSUTCDATETIME();
SELECT @State=State FROM dbo.OutboundMessage WITH(UPDLOCK,ROWLOCK)
 WHERE OutboundMessageId=@Id AND State IN(6,7,10)
   AND StateChangedUtc=@EpisodeUtc AND AttemptCount=@Attempts;
IF @State IS NULL BEGIN SELECT 0; RETURN; END;
SELECT @CurrentVersion=VersionNo FROM dbo.OutboundMessageAttentionReview WITH(UPDLOCK,HOLDLOCK)
 WHERE OutboundMessageId=@Id;
IF ISNULL(@CurrentVersion,0)<>@ExpectedVersion BEGIN SELECT 0; RETURN; END;
IF @CurrentVersion IS NULL
    INSERT dbo.OutboundMessageAttentionReview(
        OutboundMessageId,State,StateChangedUtc,AttemptCount,IsReviewed,VersionNo,ReviewedUtc,ReviewedBy,Note)
    VALUES(@Id,@State,@EpisodeUtc,@Attempts,@Reviewed,1,@Now,@Operator,@Note);
ELSE
    UPDATE dbo.OutboundMessageAttentionReview
       SET State=@State,StateChangedUtc=@EpisodeUtc,AttemptCount=@Attempts,
           IsReviewed=@Reviewed,VersionNo=VersionNo+1,ReviewedUtc=@Now,ReviewedBy=@Operator,Note=@Note
     WHERE OutboundMessageId=@Id;
INSERT dbo.OperatorAuditEvent(EventType,EntityType,EntityId,OperatorName,Reason,SafeMetadata,CreatedUtc)
VALUES(CASE WHEN @Reviewed=1 THEN N'OutboundMessageReviewed' ELSE N'OutboundMessageReviewReopened' END,
       N'OutboundMessage',CONVERT(nvarchar(100),@Id),@Operator,@Note,
       N'State='+CONVERT(nvarchar(3),@State)+N';EpisodeUtc='+CONVERT(nvarchar(30),@EpisodeUtc,126)
       +N';Attempts='+CONVERT(nvarchar(12),@Attempts)+N';ReviewVersion='+CONVERT(nvarchar(20),ISNULL(@CurrentVersion,0)+1),@Now);
SELECT 1;
""";
            for (int i = 0; i < definitions.Length; i++)
                dialect.AddParameter(command, definitions[i].Item1, i, definitions[i].Item2, definitions[i].Item3);
            // Each batch returns 0 or 1, so the sum counts the applied changes.
            updated += Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
        }
        transaction.Commit();
        // Example: with 5 changes and 3 applied, the result is (3, 2).
        return new(updated, changes.Count - updated);
    }
}
