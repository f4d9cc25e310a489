/*
 * Keeps one health row per provider code and an error log beside it. PublishAsync updates the row
 * in place, or inserts it when none exists, then appends an error row if the update carries an
 * error code. ReadLatestAsync returns the row with the database clock, and ReadRecentErrorsAsync
 * pages the log.
 */
using System.Data;
using Cyrilia.WhatsApp.Application.Diagnostics;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Latest socket state per provider code in dbo.ProviderRealtimeHealth; each update that carries an
/// error code also adds a dbo.ProviderRealtimeError row. ReadLatestAsync gives null before the first update.
/// </summary>
public sealed class ProviderRealtimeHealthStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IProviderRealtimeHealthStore
{
    public Task PublishAsync(WorkerHeartbeatIdentity worker, ProviderRealtimeHealthUpdate update, CancellationToken cancellationToken) =>
        StoreSql.ExecuteAsync(connectionFactory, dialect, """
DECLARE @Now datetime2(3) = SYSUTCDATETIME();
UPDATE dbo.ProviderRealtimeHealth SET WorkerInstanceId = @Instance,
    LastStateChangedUtc = CASE WHEN State = @State THEN LastStateChangedUtc ELSE @Now END,
    State = @State, RetryAttempt = @Attempt,
    LastConnectedUtc = CASE WHEN @State = 3 THEN @Now ELSE LastConnectedUtc END,
    LastFailureUtc = CASE WHEN @Code IS NULL THEN LastFailureUtc ELSE @Now END,
    LastFailureCode = ISNULL(@Code, LastFailureCode),
    LastFailureType = CASE WHEN @Code IS NULL THEN LastFailureType ELSE @Type END,
    UpdatedUtc = @Now
WHERE ProviderCode = @Provider;
IF @@ROWCOUNT = 0
    INSERT dbo.ProviderRealtimeHealth(ProviderCode, WorkerInstanceId, State, RetryAttempt, LastStateChangedUtc,
        LastConnectedUtc, LastFailureUtc, LastFailureCode, LastFailureType, UpdatedUtc)
    VALUES(@Provider, @Instance, @State, @Attempt, @Now, CASE WHEN @State = 3 THEN @Now END,
        CASE WHEN @Code IS NOT NULL THEN @Now END, @Code, CASE WHEN @Code IS NOT NULL THEN @Type END, @Now);
IF @Code IS NOT NULL
    INSERT dbo.ProviderRealtimeError(ProviderCode, WorkerInstanceId, State, Attempt, ErrorCode, FailureType, CreatedUtc)
    VALUES(@Provider, @Instance, @State, @Attempt, @Code, ISNULL(@Type, N''), @Now);
""", cancellationToken,
            ("Provider", DbType.String, update.ProviderCode),
            ("Instance", DbType.Guid, worker.InstanceId),
            ("State", DbType.Byte, (byte)update.State),
            ("Attempt", DbType.Int64, update.Attempt),
            ("Code", DbType.String, update.ErrorCode),
            ("Type", DbType.String, update.FailureType));

    /// <summary>
    /// DatabaseUtc comes from the same server clock that wrote UpdatedUtc, so callers can compute
    /// ages without using their own clock.
    /// </summary>
    public async Task<ProviderRealtimeHealthSnapshot> ReadLatestAsync(string providerCode, CancellationToken cancellationToken) =>
        (await StoreSql.ListAsync(connectionFactory, dialect, """
SELECT ProviderCode, WorkerInstanceId, State, RetryAttempt, LastStateChangedUtc, LastConnectedUtc, LastFailureUtc,
    LastFailureCode, LastFailureType, UpdatedUtc, SYSUTCDATETIME() AS DatabaseUtc
FROM dbo.ProviderRealtimeHealth WHERE ProviderCode = @Provider;
""", r => new ProviderRealtimeHealthSnapshot(
            r.Str("ProviderCode")!,
            r.Guid("WorkerInstanceId")!.Value,
            (ProviderRealtimeConnectionState)r.Byte("State")!.Value,
            r.Long("RetryAttempt")!.Value,
            r.Utc("LastStateChangedUtc")!.Value,
            r.Utc("LastConnectedUtc"),
            r.Utc("LastFailureUtc"),
            r.Str("LastFailureCode"),
            r.Str("LastFailureType"),
            r.Utc("UpdatedUtc")!.Value,
            r.Utc("DatabaseUtc")!.Value), cancellationToken, ("Provider", DbType.String, providerCode)).ConfigureAwait(false)).FirstOrDefault()!;

    /// <summary>
    /// Errors for one provider created at or after sinceUtc, newest first by id, at most
    /// maximumItems rows. DetailText is the only text column read as nullable.
    /// </summary>
    public async Task<IReadOnlyList<ProviderRealtimeErrorItem>> ReadRecentErrorsAsync(string providerCode, int maximumItems, DateTime sinceUtc,
        CancellationToken cancellationToken) =>
        await StoreSql.ListAsync(connectionFactory, dialect, """
SELECT TOP (@Take) ProviderRealtimeErrorId, ProviderCode, WorkerInstanceId, State, Attempt, ErrorCode, FailureType, DetailText, CreatedUtc
FROM dbo.ProviderRealtimeError WHERE ProviderCode = @Provider AND CreatedUtc >= @Since
ORDER BY ProviderRealtimeErrorId DESC;
""", r => new ProviderRealtimeErrorItem(
            r.Long("ProviderRealtimeErrorId")!.Value,
            r.Str("ProviderCode")!,
            r.Guid("WorkerInstanceId")!.Value,
            (ProviderRealtimeConnectionState)r.Byte("State")!.Value,
            r.Long("Attempt")!.Value,
            r.Str("ErrorCode")!,
            r.Str("FailureType")!,
            r.Str("DetailText"),
            r.Utc("CreatedUtc")!.Value), cancellationToken,
            ("Take", DbType.Int32, maximumItems), ("Provider", DbType.String, providerCode), ("Since", DbType.DateTime2, sinceUtc)).ConfigureAwait(false);
}
