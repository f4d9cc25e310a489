/*
 * Reads and acts on the daily-entry rules workspace of one notification account. Each public
 * method first calls Demand, which throws UnauthorizedAccessException when the permission is
 * refused. Each one then runs SQL built on the shared AccountEvents fragment. That fragment ties a
 * DailyEntry business event to an account by comparing the snapshot payload's DailyEntry.AccountId
 * with the account's ExchangeAccountId. ReadGroupLinksAsync yields the contexts whose AccountId
 * the other methods bind as @Account. Only ReevaluateAsync writes, and only for an event still in
 * state 0.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Daily-entry rules workspace of an account: its latest 50 daily-entry events with their source
/// documents, the observation coverage, and re-evaluation of an event still pending generation.
/// </summary>
public sealed class DailyEntryRulesWorkspaceStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect,
    IOperationalAuthorizationPolicy authorization) : IDailyEntryRulesWorkspace
{
    /// <summary>
    /// Shared FROM/JOIN/WHERE tail. Callers prepend a SELECT and may append further AND conditions,
    /// so it has to end inside the WHERE clause. The account join goes through JSON_VALUE, so a
    /// snapshot whose payload has no DailyEntry.AccountId matches no account.
    /// </summary>
    private const string AccountEvents = """
FROM dbo.BusinessEvent e
JOIN dbo.BusinessDocumentSnapshot s ON s.BusinessDocumentSnapshotId = e.BusinessDocumentSnapshotId
JOIN dbo.NotificationAccount a ON a.NotificationAccountId = @Account
    AND JSON_VALUE(s.PayloadText, '$.DailyEntry.AccountId') = a.ExchangeAccountId
WHERE e.EventType = N'DailyEntry'
""";

    /// <summary>
    /// Returns one context per enabled link of the group to a non-deleted account, ordered by
    /// account name and then link id. The label is the name followed by the number in parentheses,
    /// for example "Main (123)".
    /// </summary>
    public async Task<IReadOnlyList<DailyEntryRulesContext>> ReadGroupLinksAsync(long groupId, CancellationToken ct)
    {
        Demand(OperationalOperation.ViewAccounts);
        return await StoreSql.ListAsync(connectionFactory, dialect, """
SELECT a.NotificationAccountId, l.AccountGroupLinkId, a.AccountName, a.AccountNumber
FROM dbo.AccountGroupLink l JOIN dbo.NotificationAccount a ON a.NotificationAccountId = l.NotificationAccountId AND a.DeletedUtc IS NULL
WHERE l.WhatsAppGroupId = @Group AND l.IsEnabled = 1 ORDER BY a.AccountName, l.AccountGroupLinkId;
""", r => new DailyEntryRulesContext(r.Long("NotificationAccountId")!.Value, r.Long("AccountGroupLinkId"),
            $"{r.Str("AccountName")} ({r.Str("AccountNumber")})"), ct, ("Group", DbType.Int64, groupId)).ConfigureAwait(false);
    }

    public async Task<DailyEntryRulesWorkspace> ReadAsync(DailyEntryRulesContext context, CancellationToken ct)
    {
        Demand(OperationalOperation.ViewAccounts);
        // One connection serves both queries below.
        await using var connection = await connectionFactory.OpenAsync(ct).ConfigureAwait(false);
        // Takes the 50 highest event ids, newest first. Every payload goes through ReadChoice, so
        // a row whose payload has no DailyEntry property makes GetProperty throw
        // KeyNotFoundException.
        var operations = await StoreSql.ListAsync(connection, null, dialect, $"SELECT TOP (50) e.BusinessEventId, s.PayloadText {AccountEvents} ORDER BY e.BusinessEventId DESC;",
            r => ReadChoice(r.Long("BusinessEventId")!.Value, r.Str("PayloadText")!), ct, ("Account", DbType.Int64, context.AccountId)).ConfigureAwait(false);
        // Aggregates over all rows of dbo.DailyEntryObservationScope with no account filter. An
        // aggregate without GROUP BY returns exactly one row, so [0] always exists; on an empty
        // table both values are null.
        var coverage = (await StoreSql.ListAsync(connection, null, dialect,
            "SELECT MIN(CoverageStart) CoverageStart, MAX(LastCompletedUtc) LastCompletedUtc FROM dbo.DailyEntryObservationScope;",
            r => (Start: r.Utc("CoverageStart"), Last: r.Utc("LastCompletedUtc")), ct).ConfigureAwait(false))[0];
        // The coverage start becomes an invariant yyyy-MM-dd string, and a null start stays null.
        return new(operations, coverage.Start?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), coverage.Last);
    }

    public async Task<DailyEntryPreview> PreviewAsync(DailyEntryRulesContext context, long eventId, CancellationToken ct)
    {
        Demand(OperationalOperation.ViewAccounts);
        // The second preview argument is true only when the event's State is 0.
        var rows = await StoreSql.ListAsync(connectionFactory, dialect, $"SELECT e.State, s.PayloadText {AccountEvents} AND e.BusinessEventId = @Event;",
            r => new DailyEntryPreview(r.Str("PayloadText")!, r.Byte("State") == 0), ct,
            ("Account", DbType.Int64, context.AccountId), ("Event", DbType.Int64, eventId)).ConfigureAwait(false);
        // An unknown event id, or one belonging to another account, yields an empty payload with
        // false instead of an exception.
        return rows.Count == 0 ? new("", false) : rows[0];
    }

    public async Task<bool> ReevaluateAsync(DailyEntryRulesContext context, long eventId, CancellationToken ct)
    {
        Demand(OperationalOperation.ManageAccounts);
        // The script selects 0 and stops when the event is not a state-0 DailyEntry event of this
        // account. Otherwise it clears BlockedReason and makes the work row due now. It then
        // selects 1 even if no DailyEntryGenerationWork row matched. The scalar is compared with 1
        // to form the result.
        return Convert.ToInt32(await StoreSql.ScalarAsync(connectionFactory, dialect, $"""
IF NOT EXISTS (SELECT 1 {AccountEvents} AND e.BusinessEventId = @Event AND e.State = 0) BEGIN SELECT 0; RETURN; END;
UPDATE dbo.DailyEntryGenerationWork SET BlockedReason = NULL, NextAttemptUtc = SYSUTCDATETIME(), UpdatedUtc = SYSUTCDATETIME()
WHERE BusinessEventId = @Event;
SELECT 1;
""", ct, ("Account", DbType.Int64, context.AccountId), ("Event", DbType.Int64, eventId)).ConfigureAwait(false)) == 1;
    }

    /// <summary>The source document of a daily-entry snapshot; it has a key only when the snapshot
    /// names its source identity, schema and document id.</summary>
    internal static DailyEntryOperationChoice ReadChoice(long eventId, string payload)
    {
        using var document = JsonDocument.Parse(payload);
        // Deserialize runs with default options, so property names match case-sensitively. The !
        // assumes the DailyEntry value is not JSON null.
        var entry = document.RootElement.GetProperty("DailyEntry").Deserialize<DailyEntryCandidate>()!;
        return new(eventId, DailyEntrySourceDocumentKey.Of(entry), entry.DocumentName);
    }

    private void Demand(OperationalOperation operation)
    {
        // The decision's reason code becomes the exception message, and the caller's database work
        // never starts.
        var decision = authorization.Authorize(operation);
        if (!decision.Allowed) throw new UnauthorizedAccessException(decision.ReasonCode);
    }
}
