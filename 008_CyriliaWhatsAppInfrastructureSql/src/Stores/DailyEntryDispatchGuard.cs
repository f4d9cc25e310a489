/*
 * Decides whether a daily-entry message may still be sent. DailyEntryDispatchGuard finds the
 * snapshot behind an outbound message and passes it to DailyEntrySourceVerifier. The verifier
 * reads the detail id from the JSON and judges by the newest recorded observation of that detail.
 * A message that has to wait can be put back in the queue through DeferAsync.
 */
using System.Data;
using System.Text.Json;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Checks a daily-entry snapshot against the latest observation of its source detail: an unposted
/// detail waits (retry), one no longer eligible is refused. A detail never observed is accepted.
/// </summary>
public sealed class DailyEntrySourceVerifier(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IDailyEntrySourceVerifier
{
    public async Task<DailyEntrySourceCheck> VerifySnapshotAsync(string snapshot, CancellationToken ct)
    {
        long detailId;
        // GetProperty and GetInt64 throw when the snapshot lacks DailyEntry.DetailId or the value
        // is not an integer. The document is disposed right after the id is read.
        using (var document = JsonDocument.Parse(snapshot)) detailId = document.RootElement.GetProperty("DailyEntry").GetProperty("DetailId").GetInt64();
        // Only the newest observation, by LastObservedUtc, counts.
        var observed = await StoreSql.ListAsync(connectionFactory, dialect, """
SELECT TOP (1) IsPosted, WasEligible FROM dbo.DailyEntryObservation WHERE DetailId = @Detail ORDER BY LastObservedUtc DESC;
""", r => (Posted: r.Bool("IsPosted"), Eligible: r.Bool("WasEligible")), ct, ("Detail", DbType.Int64, detailId)).ConfigureAwait(false);
        return Check(observed.Count == 0 ? null : observed[0]);
    }

    /// <summary>
    /// Eligibility is tested before posting. An observation that is both ineligible and unposted is
    /// therefore refused as DailyEntryNoLongerEligible instead of being retried.
    /// </summary>
    internal static DailyEntrySourceCheck Check((bool Posted, bool Eligible)? observation) => observation switch
    {
        null => DailyEntrySourceCheck.Valid,
        { Eligible: false } => new(false, false, "DailyEntryNoLongerEligible"),
        { Posted: false } => new(false, true, "DailyEntryNotPosted"),
        _ => DailyEntrySourceCheck.Valid
    };
}

/// <summary>
/// Before a daily-entry message is sent its source is checked again; a deferred message goes back to
/// Pending for a minute without counting the attempt.
/// </summary>
public sealed class DailyEntryDispatchGuard(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IDailyEntryDispatchGuard
{
    public async Task<DailyEntrySourceCheck> CheckAsync(long outboundMessageId, CancellationToken ct)
    {
        // Null is returned when the message does not exist or its event is not a DailyEntry event,
        // and such messages pass as Valid.
        var snapshot = (string?)await StoreSql.ScalarAsync(connectionFactory, dialect, """
SELECT s.PayloadText FROM dbo.OutboundMessage m
JOIN dbo.BusinessEvent e ON e.BusinessEventId = m.BusinessEventId AND e.EventType = N'DailyEntry'
JOIN dbo.BusinessDocumentSnapshot s ON s.BusinessDocumentSnapshotId = e.BusinessDocumentSnapshotId
WHERE m.OutboundMessageId = @Id;
""", ct, ("Id", DbType.Int64, outboundMessageId)).ConfigureAwait(false);
        return snapshot is null ? DailyEntrySourceCheck.Valid
            : await new DailyEntrySourceVerifier(connectionFactory, dialect).VerifySnapshotAsync(snapshot, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The update lowers AttemptCount by one, but never below 0. It needs the caller's lease token
    /// and an unexpired lease, and true means exactly one row changed. The reason is cut to 200
    /// characters.
    /// </summary>
    public async Task<bool> DeferAsync(ClaimedOutboundMessage message, string reason, CancellationToken ct) =>
        await StoreSql.ExecuteAsync(connectionFactory, dialect, """
UPDATE dbo.OutboundMessage SET State = 0, StateChangedUtc = SYSUTCDATETIME(), AvailableUtc = DATEADD(minute, 1, SYSUTCDATETIME()),
    AttemptCount = CASE WHEN AttemptCount > 0 THEN AttemptCount - 1 ELSE 0 END, DeferredReason = @Reason,
    LeaseOwner = NULL, LeaseToken = NULL, LeaseExpiresUtc = NULL
WHERE OutboundMessageId = @Id AND LeaseToken = @Token AND LeaseExpiresUtc > SYSUTCDATETIME();
""", ct, ("Reason", DbType.String, reason.Length <= 200 ? reason : reason[..200]), ("Id", DbType.Int64, message.OutboundMessageId),
            ("Token", DbType.Guid, message.LeaseToken)).ConfigureAwait(false) == 1;
}
