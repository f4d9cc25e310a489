/*
 * Moves dbo.IncomingMessage rows through a lease-based worker queue. ClaimAsync atomically turns
 * due state-0 rows into state 1, counts the attempt and issues a fresh LeaseToken. The later
 * outcomes match on that token: CreateRequestAndCompleteAsync to 2, IgnoreAsync to 3, and
 * FailAsync to 0 or 4. A worker whose lease was recovered or reclaimed therefore changes nothing.
 * RecoverExpiredAsync puts rows with lapsed leases back to state 0 and clears their token.
 */
using System.Data;
using System.Globalization;
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Domain.AutoReply;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Lease queue over dbo.IncomingMessage: Received (0) rows that are available are claimed (1); each
/// outcome needs the claim's lease token. A retried failure returns to Received at its available time.
/// </summary>
public sealed class IncomingMessageQueueStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IIncomingMessageQueueStore
{
    /// <summary>
    /// UPDLOCK with READPAST makes concurrent claimers skip rows another claimer has locked instead
    /// of waiting, so they take disjoint rows. Due rows are taken by oldest AvailableUtc, with ties
    /// broken by id. OUTPUT inserted.* returns the updated values, so AttemptCount already includes
    /// this claim. The lease is cut to whole seconds, so 90.9 s becomes 90.
    /// </summary>
    public async Task<IReadOnlyList<ClaimedIncomingMessage>> ClaimAsync(string leaseOwner, TimeSpan leaseDuration, int batchSize, CancellationToken cancellationToken) =>
        await StoreSql.ListAsync(connectionFactory, dialect, """
DECLARE @Now datetime2(3) = SYSUTCDATETIME();
WITH due AS (
    SELECT TOP (@Batch) * FROM dbo.IncomingMessage WITH (UPDLOCK, READPAST, ROWLOCK)
    WHERE State = 0 AND AvailableUtc <= @Now ORDER BY AvailableUtc, IncomingMessageId
) UPDATE due SET State = 1, AttemptCount = AttemptCount + 1, LeaseOwner = @Owner, LeaseToken = NEWID(),
    LeaseExpiresUtc = DATEADD(second, @Seconds, @Now)
OUTPUT inserted.*;
""", r => new ClaimedIncomingMessage(r.Long("IncomingMessageId")!.Value, r.Str("ProviderMessageId")!, r.Str("ProviderConversationId"),
            (IncomingConversationType)r.Byte("ConversationType")!.Value, r.Str("SenderAddress"), r.Str("SenderNormalizedPhone"),
            r.Str("GroupMemberAddress"), r.Str("GroupMemberNormalizedPhone"), r.Str("ReceiverDeviceAddress"), r.Str("MessageText") ?? "",
            r.Str("ReplyToProviderMessageId"), r.Utc("ReceivedUtc")!.Value, r.Int("AttemptCount")!.Value, r.Guid("LeaseToken")!.Value),
            cancellationToken, ("Batch", DbType.Int32, batchSize), ("Owner", DbType.String, leaseOwner),
            ("Seconds", DbType.Int32, (int)leaseDuration.TotalSeconds)).ConfigureAwait(false);

    public async Task<long> CreateRequestAndCompleteAsync(ClaimedIncomingMessage incoming, AutoReplyRequestDraft draft, CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // ReadCommitted is enough because the guarded UPDATE is itself the lease check.
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken).ConfigureAwait(false);
        // If the row is no longer state 1 with this token, the script selects NULL and stops
        // before inserting. That NULL surfaces as InvalidOperationException with
        // INCOMING_LEASE_LOST, and disposing the transaction rolls it back.
        var id = await StoreSql.ScalarAsync(connection, transaction, dialect, """
UPDATE dbo.IncomingMessage SET State = 2, CompletedUtc = SYSUTCDATETIME(), LeaseOwner = NULL, LeaseToken = NULL, LeaseExpiresUtc = NULL
WHERE IncomingMessageId = @Incoming AND State = 1 AND LeaseToken = @Token;
IF @@ROWCOUNT = 0 BEGIN SELECT CAST(NULL AS bigint); RETURN; END;
INSERT dbo.AutoReplyRequest(IncomingMessageId, AutoReplyCommandId, NotificationAccountId, ParsedCommandToken, RawArgumentsText)
VALUES(@Incoming, @Command, @Account, @Token2, @Arguments);
SELECT CAST(SCOPE_IDENTITY() AS bigint);
""", cancellationToken, ("Incoming", DbType.Int64, incoming.IncomingMessageId), ("Token", DbType.Guid, incoming.LeaseToken),
            ("Command", DbType.Int64, draft.AutoReplyCommandId), ("Account", DbType.Int64, draft.NotificationAccountId),
            ("Token2", DbType.String, draft.ParsedCommandToken), ("Arguments", DbType.String, draft.RawArgumentsText)).ConfigureAwait(false)
            ?? throw new InvalidOperationException("INCOMING_LEASE_LOST");
        var requestId = Convert.ToInt64(id, CultureInfo.InvariantCulture);
        // Distinct inserts each candidate account once; an empty list inserts no candidate rows.
        foreach (var candidate in draft.CandidateNotificationAccountIds.Distinct())
            await StoreSql.ExecuteAsync(connection, transaction, dialect,
                "INSERT dbo.AutoReplyRequestAccountCandidate(AutoReplyRequestId, NotificationAccountId) VALUES(@Request, @Account);",
                cancellationToken, ("Request", DbType.Int64, requestId), ("Account", DbType.Int64, candidate)).ConfigureAwait(false);
        // The completion, the request and its candidates become visible together or not at all.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return requestId;
    }

    /// <summary>
    /// Matches on id and token, moves the row to state 3 with the reason as LastError, and clears
    /// the lease.
    /// </summary>
    public Task IgnoreAsync(long incomingMessageId, Guid leaseToken, string reason, CancellationToken cancellationToken) =>
        StoreSql.ExecuteAsync(connectionFactory, dialect, """
UPDATE dbo.IncomingMessage SET State = 3, LastError = @Reason, CompletedUtc = SYSUTCDATETIME(), LeaseOwner = NULL, LeaseToken = NULL, LeaseExpiresUtc = NULL
WHERE IncomingMessageId = @Id AND LeaseToken = @Token;
""", cancellationToken, ("Reason", DbType.String, Truncate(reason)), ("Id", DbType.Int64, incomingMessageId), ("Token", DbType.Guid, leaseToken));

    /// <summary>
    /// With retry the row returns to state 0, becomes claimable again at availableUtc, and keeps
    /// CompletedUtc null. Without retry it ends in state 4 with a completion time. AttemptCount is
    /// not reset, so it keeps counting across retries.
    /// </summary>
    public Task FailAsync(long incomingMessageId, Guid leaseToken, bool retry, DateTime availableUtc, string error, CancellationToken cancellationToken) =>
        StoreSql.ExecuteAsync(connectionFactory, dialect, """
UPDATE dbo.IncomingMessage SET State = CASE WHEN @Retry = 1 THEN 0 ELSE 4 END, AvailableUtc = @Available, LastError = @Error,
    CompletedUtc = CASE WHEN @Retry = 1 THEN NULL ELSE SYSUTCDATETIME() END, LeaseOwner = NULL, LeaseToken = NULL, LeaseExpiresUtc = NULL
WHERE IncomingMessageId = @Id AND LeaseToken = @Token;
""", cancellationToken, ("Retry", DbType.Boolean, retry), ("Available", DbType.DateTime2, availableUtc), ("Error", DbType.String, Truncate(error)),
            ("Id", DbType.Int64, incomingMessageId), ("Token", DbType.Guid, leaseToken));

    /// <summary>
    /// Returns how many rows were recovered; they are due immediately. The expired claim still
    /// counts in AttemptCount.
    /// </summary>
    public Task<int> RecoverExpiredAsync(CancellationToken cancellationToken) =>
        StoreSql.ExecuteAsync(connectionFactory, dialect, """
UPDATE dbo.IncomingMessage SET State = 0, AvailableUtc = SYSUTCDATETIME(), LeaseOwner = NULL, LeaseToken = NULL, LeaseExpiresUtc = NULL
WHERE State = 1 AND LeaseExpiresUtc <= SYSUTCDATETIME();
""", cancellationToken);

    /// <summary>
    /// Keeps the first 1000 UTF-16 characters, so a 1200-character error is stored as its first
    /// 1000.
    /// </summary>
    private static string Truncate(string text) => text.Length <= 1000 ? text : text[..1000];
}
