/*
 * Builds a report on outbound messages for a time window from six SQL queries. Each query starts
 * with the same Scope CTE, so every section sees the same filter. ReadAsync builds one parameter
 * array and passes it to every query. It runs the queries in turn on one connection without a
 * transaction, so rows written between queries can make the sections differ slightly. The rows are
 * mapped into records and gathered into one snapshot.
 */
using System.Data;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Reporting;
using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Report over the outbound messages created in [FromUtc, ToUtcExclusive), optionally filtered by
/// state and by a search text in the recipient, operation or account. Recipients are masked.
/// </summary>
public sealed class MessageReportingStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IMessageReportingStore
{
    private const string Scope = """
WITH Scope AS (
    SELECT m.OutboundMessageId, m.NotificationAccountId, m.RecipientAddress, ISNULL(m.RoutingOperationCode, N'') Operation,
        ISNULL(a.AccountName, N'') AccountName, m.State, m.CreatedUtc, m.SentUtc, m.StateChangedUtc, m.AttemptCount
    FROM dbo.OutboundMessage m LEFT JOIN dbo.NotificationAccount a ON a.NotificationAccountId = m.NotificationAccountId
    WHERE m.CreatedUtc >= @From AND m.CreatedUtc < @To AND (@State IS NULL OR m.State = @State)
        AND (@Search IS NULL OR CHARINDEX(@Search, m.RecipientAddress) > 0 OR CHARINDEX(@Search, m.RoutingOperationCode) > 0
            OR CHARINDEX(@Search, a.AccountName) > 0 OR CHARINDEX(@Search, a.AccountNumber) > 0))

""";

    /// <summary>
    /// Per-group counts shared by the operation and account breakdowns. string.Format puts a Scope
    /// column name in {0}: for example "Operation" gives SELECT Operation Name ... GROUP BY
    /// Operation. Empty names from the Scope ISNULLs form their own group.
    /// </summary>
    private const string Breakdown = """
SELECT {0} Name, COUNT_BIG(*) Total, SUM(CASE WHEN State = 4 THEN 1 ELSE 0 END) Sent,
    SUM(CASE WHEN State = 6 THEN 1 ELSE 0 END) Failed, SUM(CASE WHEN State IN (7, 10) THEN 1 ELSE 0 END) DeadLetter
FROM Scope GROUP BY {0} ORDER BY Total DESC;
""";

    /// <summary>
    /// Search is trimmed, and blank input becomes NULL so the text filter is off. A missing State
    /// becomes a NULL byte, which means all states. Take is sent with every query but only the
    /// message list reads it.
    /// </summary>
    public async Task<MessageReportSnapshot> ReadAsync(MessageReportRequest request, CancellationToken cancellationToken)
    {
        (string, DbType, object?)[] p =
        [
            ("From", DbType.DateTime2, request.FromUtc), ("To", DbType.DateTime2, request.ToUtcExclusive),
            ("State", DbType.Byte, (byte?)request.State),
            ("Search", DbType.String, string.IsNullOrWhiteSpace(request.Search) ? null : request.Search.Trim()),
            ("Take", DbType.Int32, request.MaximumRows)
        ];
        await using var c = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        // An aggregate with no GROUP BY returns one row, so [0] finds a row even for an empty
        // window. In that case each SUM is NULL and becomes 0. The state sets overlap: 5 is in
        // Pending and RetryScheduled, 9 in Active and AwaitingProvider, 7 and 10 in DeadLetter and
        // NeedsAttention. So the buckets don't add up to Created.
        var summary = (await StoreSql.ListAsync(c, null, dialect, Scope + """
SELECT SUM(CASE WHEN State IN (0, 5) THEN 1 ELSE 0 END) Pending, SUM(CASE WHEN State IN (1, 2, 3, 9) THEN 1 ELSE 0 END) Active,
    SUM(CASE WHEN State = 4 THEN 1 ELSE 0 END) Sent, SUM(CASE WHEN State = 6 THEN 1 ELSE 0 END) Failed,
    SUM(CASE WHEN State IN (7, 10) THEN 1 ELSE 0 END) DeadLetter,
    (SELECT COUNT_BIG(*) FROM dbo.DeliveryAttempt d JOIN Scope s ON s.OutboundMessageId = d.OutboundMessageId) Attempts,
    COUNT_BIG(DISTINCT RecipientAddress) UniqueRecipients, COUNT_BIG(DISTINCT NotificationAccountId) Accounts,
    COUNT_BIG(*) Created, SUM(CASE WHEN State = 5 THEN 1 ELSE 0 END) RetryScheduled, SUM(CASE WHEN State = 8 THEN 1 ELSE 0 END) Cancelled,
    SUM(CASE WHEN State = 9 THEN 1 ELSE 0 END) AwaitingProvider, SUM(CASE WHEN State IN (7, 10) THEN 1 ELSE 0 END) NeedsAttention
FROM Scope;
""", r => new MessageReportSummary(r.Long("Pending") ?? 0, r.Long("Active") ?? 0, r.Long("Sent") ?? 0, r.Long("Failed") ?? 0,
            r.Long("DeadLetter") ?? 0, r.Long("Attempts") ?? 0, r.Long("UniqueRecipients") ?? 0, r.Long("Accounts") ?? 0,
            r.Long("Created") ?? 0, r.Long("RetryScheduled") ?? 0, r.Long("Cancelled") ?? 0, r.Long("AwaitingProvider") ?? 0,
            r.Long("NeedsAttention") ?? 0),
            cancellationToken, p).ConfigureAwait(false))[0];
        // Groups by UTC day: DATEDIFF from day 0 and then DATEADD drop the time of day, so a
        // message created at 17:45 falls into that day's 00:00 bucket. Days with no messages give
        // no row. Pending here means states 0, 1, 2, 3 and 9, unlike the summary's Pending.
        var timeline = await StoreSql.ListAsync(c, null, dialect, Scope + """
SELECT DATEADD(day, DATEDIFF(day, 0, CreatedUtc), 0) PeriodUtc, COUNT_BIG(*) Created,
    SUM(CASE WHEN State = 4 THEN 1 ELSE 0 END) Sent, SUM(CASE WHEN State IN (0, 1, 2, 3, 9) THEN 1 ELSE 0 END) Pending,
    SUM(CASE WHEN State = 5 THEN 1 ELSE 0 END) RetryScheduled, SUM(CASE WHEN State = 6 THEN 1 ELSE 0 END) Failed,
    SUM(CASE WHEN State IN (7, 10) THEN 1 ELSE 0 END) DeadLetter
FROM Scope GROUP BY DATEADD(day, DATEDIFF(day, 0, CreatedUtc), 0) ORDER BY PeriodUtc;
""", r => new MessageReportPeriodMetric(r.Utc("PeriodUtc")!.Value, r.Long("Created")!.Value, r.Long("Sent")!.Value, r.Long("Pending")!.Value,
            r.Long("RetryScheduled")!.Value, r.Long("Failed")!.Value, r.Long("DeadLetter")!.Value), cancellationToken, p).ConfigureAwait(false);
        var operations = await StoreSql.ListAsync(c, null, dialect, Scope + string.Format(Breakdown, "Operation"), ReadBreakdown, cancellationToken, p).ConfigureAwait(false);
        var accounts = await StoreSql.ListAsync(c, null, dialect, Scope + string.Format(Breakdown, "AccountName"), ReadBreakdown, cancellationToken, p).ConfigureAwait(false);
        // Counts the delivery attempts of the scoped messages by error code, most frequent first.
        // Attempts with no error code are left out.
        var errors = await StoreSql.ListAsync(c, null, dialect, Scope + """
SELECT d.ErrorCode, COUNT_BIG(*) Occurrences FROM dbo.DeliveryAttempt d JOIN Scope s ON s.OutboundMessageId = d.OutboundMessageId
WHERE d.ErrorCode IS NOT NULL GROUP BY d.ErrorCode ORDER BY Occurrences DESC;
""", r => new MessageReportErrorItem(r.Str("ErrorCode")!, r.Long("Occurrences")!.Value), cancellationToken, p).ConfigureAwait(false);
        // Newest messages first by id, at most @Take of them. EventUtc is SentUtc, or
        // StateChangedUtc when SentUtc is unset. LastErrorCode comes from the highest AttemptNo,
        // with ties broken by attempt id. It is NULL when there is no such attempt or that attempt
        // has no code, and it is then mapped to "".
        var messages = await StoreSql.ListAsync(c, null, dialect, Scope + """
SELECT TOP (@Take) s.*, COALESCE(s.SentUtc, s.StateChangedUtc) EventUtc,
    (SELECT TOP (1) d.ErrorCode FROM dbo.DeliveryAttempt d WHERE d.OutboundMessageId = s.OutboundMessageId
        ORDER BY d.AttemptNo DESC, d.DeliveryAttemptId DESC) LastErrorCode
FROM Scope s ORDER BY s.OutboundMessageId DESC;
""", r => new MessageReportMessageItem(r.Long("OutboundMessageId")!.Value, r.Utc("CreatedUtc")!.Value, r.Utc("SentUtc"),
            r.Utc("StateChangedUtc")!.Value, r.Utc("EventUtc")!.Value, r.Str("AccountName")!, MaskRecipient(r.Str("RecipientAddress")!),
            r.Str("Operation")!, (OutboundMessageState)r.Byte("State")!.Value, r.Int("AttemptCount")!.Value, r.Str("LastErrorCode") ?? ""),
            cancellationToken, p).ConfigureAwait(false);
        return new(request.FromUtc, request.ToUtcExclusive, summary, timeline, operations, accounts, errors, messages);
    }

    private static MessageReportBreakdownItem ReadBreakdown(System.Data.Common.DbDataReader r) =>
        new(r.Str("Name")!, r.Long("Total")!.Value, r.Long("Sent")!.Value, r.Long("Failed")!.Value, r.Long("DeadLetter")!.Value);

    /// <summary>Keeps the last four characters, e.g. "967711223344" gives "********3344"; four or fewer
    /// characters are masked whole.</summary>
    internal static string MaskRecipient(string recipient) =>
        recipient.Length <= 4 ? new string('*', recipient.Length) : new string('*', recipient.Length - 4) + recipient[^4..];
}
