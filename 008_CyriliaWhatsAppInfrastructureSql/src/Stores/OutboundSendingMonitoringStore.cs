/*
 * Builds a queue health snapshot from two queries on one connection. The first lists the newest
 * delivery attempts with their message's current state and operation. The second computes all
 * counts in one SELECT of scalar subqueries and takes the attempt list into the same snapshot.
 */
using System.Data;
using Cyrilia.WhatsApp.Application.Diagnostics;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Domain.Messaging;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Queue counts by state and the latest attempts. Only ids, states, times and codes are read, never
/// recipients or message text.
/// </summary>
public sealed class OutboundSendingMonitoringStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IOutboundSendingMonitoringStore
{
    public async Task<OutboundSendingMonitoringSnapshot> ReadAsync(int maximumAttempts, CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Newest attempts first by DeliveryAttemptId, at most maximumAttempts rows. CompletedUtc,
        // ResultClass, ErrorCode and DurationMs are read as nullable.
        var attempts = await StoreSql.ListAsync(connection, null, dialect, """
SELECT TOP (@Take) a.DeliveryAttemptId, a.OutboundMessageId, a.AttemptNo, ISNULL(m.RoutingOperationCode, N'') Operation,
    m.State, a.StartedUtc, a.CompletedUtc, a.ResultClass, a.ErrorCode, a.DurationMs
FROM dbo.DeliveryAttempt a JOIN dbo.OutboundMessage m ON m.OutboundMessageId = a.OutboundMessageId
ORDER BY a.DeliveryAttemptId DESC;
""", r => new OutboundSendingAttemptItem(r.Long("DeliveryAttemptId")!.Value, r.Long("OutboundMessageId")!.Value, r.Int("AttemptNo")!.Value,
            r.Str("Operation")!, (OutboundMessageState)r.Byte("State")!.Value, r.Utc("StartedUtc")!.Value, r.Utc("CompletedUtc"),
            (ProviderResultClass?)r.Byte("ResultClass"), r.Str("ErrorCode"), r.Int("DurationMs")),
            cancellationToken, ("Take", DbType.Int32, maximumAttempts)).ConfigureAwait(false);
        // A SELECT without FROM gives exactly one row, so [0] finds it. @Now is read once from the
        // database clock, so the one-hour windows, the ready test and DatabaseUtc share one
        // instant. An open attempt's ResultClass is NULL, and NOT IN is unknown for NULL, so
        // FailedAttemptsLastHour leaves such attempts out. OldestReadyUtc is NULL when no Pending
        // or RetryScheduled row is due.
        return (await StoreSql.ListAsync(connection, null, dialect, """
DECLARE @Now datetime2(3) = SYSUTCDATETIME();
SELECT
    (SELECT COUNT_BIG(*) FROM dbo.OutboundMessage WHERE State = 0) Pending,
    (SELECT COUNT_BIG(*) FROM dbo.OutboundMessage WHERE State = 1) Claimed,
    (SELECT COUNT_BIG(*) FROM dbo.OutboundMessage WHERE State = 2) Preparing,
    (SELECT COUNT_BIG(*) FROM dbo.OutboundMessage WHERE State = 3) Sending,
    (SELECT COUNT_BIG(*) FROM dbo.OutboundMessage WHERE State = 5) RetryScheduled,
    (SELECT COUNT_BIG(*) FROM dbo.OutboundMessage WHERE State = 6) Failed,
    (SELECT COUNT_BIG(*) FROM dbo.OutboundMessage WHERE State = 7) DeadLetter,
    (SELECT COUNT_BIG(*) FROM dbo.OutboundMessage WHERE State IN (1, 2, 3) AND LeaseExpiresUtc < @Now) ExpiredActiveLeases,
    (SELECT COUNT_BIG(*) FROM dbo.OutboundMessage WHERE State = 4 AND SentUtc > DATEADD(hour, -1, @Now)) SentLastHour,
    (SELECT COUNT_BIG(*) FROM dbo.DeliveryAttempt WHERE ResultClass NOT IN (0, 8) AND StartedUtc > DATEADD(hour, -1, @Now)) FailedAttemptsLastHour,
    (SELECT MIN(ISNULL(AvailableUtc, CreatedUtc)) FROM dbo.OutboundMessage WHERE State IN (0, 5) AND ISNULL(AvailableUtc, CreatedUtc) <= @Now) OldestReadyUtc,
    (SELECT MAX(StartedUtc) FROM dbo.DeliveryAttempt) LastAttemptUtc,
    @Now DatabaseUtc,
    (SELECT COUNT_BIG(*) FROM dbo.OutboundMessage WHERE State = 9) AwaitingProvider,
    (SELECT COUNT_BIG(*) FROM dbo.OutboundMessage WHERE State = 10) NeedsAttention,
    (SELECT COUNT_BIG(*) FROM dbo.OutboundMessageAttention a JOIN dbo.OutboundMessage m ON m.OutboundMessageId = a.OutboundMessageId
        WHERE a.IsReviewed = 0 AND m.State = 6) OpenFailed,
    (SELECT COUNT_BIG(*) FROM dbo.OutboundMessageAttention a JOIN dbo.OutboundMessage m ON m.OutboundMessageId = a.OutboundMessageId
        WHERE a.IsReviewed = 0 AND m.State IN (7, 10)) OpenDeadLetter;
""", r => new OutboundSendingMonitoringSnapshot(r.Long("Pending")!.Value, r.Long("Claimed")!.Value, r.Long("Preparing")!.Value,
            r.Long("Sending")!.Value, r.Long("RetryScheduled")!.Value, r.Long("Failed")!.Value, r.Long("DeadLetter")!.Value,
            r.Long("ExpiredActiveLeases")!.Value, r.Long("SentLastHour")!.Value, r.Long("FailedAttemptsLastHour")!.Value,
            r.Utc("OldestReadyUtc"), r.Utc("LastAttemptUtc"), r.Utc("DatabaseUtc")!.Value, attempts,
            r.Long("AwaitingProvider")!.Value, r.Long("NeedsAttention")!.Value, r.Long("OpenFailed"), r.Long("OpenDeadLetter")),
            cancellationToken).ConfigureAwait(false))[0];
    }
}
