/*
 * Mirrors the provider's WhatsApp sessions into dbo.WhatsAppDevice rows for one provider account.
 * It also manages the routes that tie each device to an operation, branch scope, destination type
 * and priority. SynchronizeAsync runs in one serializable transaction behind an account-wide
 * application lock: it first marks every device disconnected, then upserts each reported session.
 * Route saves and deletes check RowVer and account ownership inside the statement itself. They
 * report success only when exactly one row changed, so a stale, foreign or duplicate request
 * returns false.
 */
using System.Data;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// One dbo.WhatsAppDevice row per provider session; a new device gets one route (dbo.WhatsAppDeviceRoute)
/// "*" / "*" / any destination / priority 100, and operators add, move and delete routes. Sessions
/// missing from a synchronization are kept but marked disconnected. No two routes of an account share
/// operation, branch, destination and priority.
/// </summary>
public sealed class WhatsAppDeviceCatalogStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IWhatsAppDeviceCatalogStore
{
    public async Task SynchronizeAsync(long providerAccountId, IReadOnlyList<ProviderWhatsAppSession> sessions, CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);
        // The application lock name includes the account id, so syncs of different accounts do not
        // wait on each other. The lock is owned by the transaction, waits up to 10000 ms, and is
        // released at commit or rollback. Marking all devices disconnected first means a session
        // absent from the list stays disconnected, and an empty list disconnects every device.
        await StoreSql.ExecuteAsync(connection, transaction, dialect, """
DECLARE @Resource nvarchar(100) = N'Cyrilia.WhatsAppDevice.' + CONVERT(nvarchar(20), @Account);
EXEC sys.sp_getapplock @Resource = @Resource, @LockMode = N'Exclusive', @LockOwner = N'Transaction', @LockTimeout = 10000;
UPDATE dbo.WhatsAppDevice SET IsConnected = 0 WHERE ProviderAccountId = @Account;
""", cancellationToken, ("Account", DbType.Int64, providerAccountId)).ConfigureAwait(false);
        // Each session is updated by account and session id, and inserted when absent. Only a new
        // device gets a route row, filled from column defaults, so a later sync never adds routes
        // to an existing device.
        foreach (var session in sessions)
            await StoreSql.ExecuteAsync(connection, transaction, dialect, """
UPDATE dbo.WhatsAppDevice SET SessionName = @Name, PhoneE164 = @Phone, ProviderStatus = @Status, IsConnected = @Connected,
    LastRefreshedUtc = SYSUTCDATETIME()
WHERE ProviderAccountId = @Account AND ProviderSessionId = @Session;
IF @@ROWCOUNT = 0
BEGIN
    INSERT dbo.WhatsAppDevice(ProviderAccountId, ProviderSessionId, SessionName, PhoneE164, ProviderStatus, IsConnected, LastRefreshedUtc)
    VALUES(@Account, @Session, @Name, @Phone, @Status, @Connected, SYSUTCDATETIME());
    INSERT dbo.WhatsAppDeviceRoute(WhatsAppDeviceId) VALUES(SCOPE_IDENTITY());
END
""", cancellationToken, ("Account", DbType.Int64, providerAccountId), ("Session", DbType.Guid, session.Id),
                ("Name", DbType.String, session.Name), ("Phone", DbType.String, session.PhoneNumber), ("Status", DbType.String, session.Status),
                ("Connected", DbType.Boolean, session.IsActive)).ConfigureAwait(false);
        // The changes become visible to other transactions only at this commit.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only devices that a sync has refreshed at least once are listed, ordered by priority and
    /// then route id. A NULL name or phone becomes an empty string.
    /// </summary>
    public async Task<IReadOnlyList<WhatsAppDeviceRouteRow>> ReadRoutesAsync(long providerAccountId, CancellationToken cancellationToken) =>
        await StoreSql.ListAsync(connectionFactory, dialect, """
SELECT r.WhatsAppDeviceRouteId, d.ProviderSessionId, d.SessionName, d.PhoneE164, r.OperationCode, r.BranchScope, r.DestinationType,
    r.Priority, r.IsEnabled, d.IsConnected, r.RowVer
FROM dbo.WhatsAppDevice d JOIN dbo.WhatsAppDeviceRoute r ON r.WhatsAppDeviceId = d.WhatsAppDeviceId
WHERE d.ProviderAccountId = @Account AND d.LastRefreshedUtc IS NOT NULL
ORDER BY r.Priority, r.WhatsAppDeviceRouteId;
""", r => new WhatsAppDeviceRouteRow(r.Long("WhatsAppDeviceRouteId")!.Value, r.Guid("ProviderSessionId")!.Value, r.Str("SessionName") ?? "",
            r.Str("PhoneE164") ?? "", r.Str("OperationCode")!, r.Str("BranchScope")!, r.Byte("DestinationType")!.Value, r.Int("Priority")!.Value,
            r.Bool("IsEnabled"), r.Bool("IsConnected"), r.Bytes("RowVer")!), cancellationToken, ("Account", DbType.Int64, providerAccountId)).ConfigureAwait(false);

    /// <summary>
    /// A null DeviceRouteId chooses the insert. Operation and branch are trimmed first, so " X "
    /// and "X" form the same key. The insert finds the device by account and session, and writes
    /// nothing when the session is unknown or another route already has the same key. The update
    /// joins o so only a route of this account can change, joins d to move the route to the named
    /// session's device, and needs the RowVer read before. The result is true only when exactly one
    /// row was affected.
    /// </summary>
    public async Task<bool> SaveRouteAsync(SaveWhatsAppDeviceRouteCommand command, CancellationToken cancellationToken) =>
        await StoreSql.ExecuteAsync(connectionFactory, dialect, command.DeviceRouteId is null ? """
INSERT dbo.WhatsAppDeviceRoute(WhatsAppDeviceId, OperationCode, BranchScope, DestinationType, Priority, UpdatedUtc)
SELECT d.WhatsAppDeviceId, @Operation, @Branch, @Destination, @Priority, SYSUTCDATETIME()
FROM dbo.WhatsAppDevice d
WHERE d.ProviderAccountId = @Account AND d.ProviderSessionId = @Session

""" + SameKeyAbsent : """
UPDATE r SET WhatsAppDeviceId = d.WhatsAppDeviceId, OperationCode = @Operation, BranchScope = @Branch, DestinationType = @Destination,
    Priority = @Priority, UpdatedUtc = SYSUTCDATETIME()
FROM dbo.WhatsAppDeviceRoute r
JOIN dbo.WhatsAppDevice o ON o.WhatsAppDeviceId = r.WhatsAppDeviceId AND o.ProviderAccountId = @Account
JOIN dbo.WhatsAppDevice d ON d.ProviderAccountId = @Account AND d.ProviderSessionId = @Session
WHERE r.WhatsAppDeviceRouteId = @Route AND r.RowVer = @RowVer

""" + SameKeyAbsent, cancellationToken, ("Operation", DbType.String, command.OperationCode.Trim()), ("Branch", DbType.String, command.BranchScope.Trim()),
            ("Destination", DbType.Byte, command.DestinationType), ("Priority", DbType.Int32, command.Priority),
            ("Account", DbType.Int64, command.ProviderAccountId), ("Session", DbType.Guid, command.ProviderSessionId),
            ("Route", DbType.Int64, command.DeviceRouteId ?? 0), ("RowVer", DbType.Binary, command.RowVersion)).ConfigureAwait(false) == 1;

    /// <summary>
    /// The join on the account means a route id from another account deletes nothing. A stale
    /// RowVer deletes nothing too, and both cases return false.
    /// </summary>
    public async Task<bool> DeleteRouteAsync(long providerAccountId, long deviceRouteId, byte[] rowVersion, CancellationToken cancellationToken) =>
        await StoreSql.ExecuteAsync(connectionFactory, dialect, """
DELETE r FROM dbo.WhatsAppDeviceRoute r
JOIN dbo.WhatsAppDevice d ON d.WhatsAppDeviceId = r.WhatsAppDeviceId AND d.ProviderAccountId = @Account
WHERE r.WhatsAppDeviceRouteId = @Route AND r.RowVer = @RowVer;
""", cancellationToken, ("Account", DbType.Int64, providerAccountId), ("Route", DbType.Int64, deviceRouteId),
            ("RowVer", DbType.Binary, rowVersion)).ConfigureAwait(false) == 1;

    // Another route of the account with the same key; @Route is 0 for a new route.
    private const string SameKeyAbsent = """
    AND NOT EXISTS (SELECT 1 FROM dbo.WhatsAppDeviceRoute x JOIN dbo.WhatsAppDevice xd ON xd.WhatsAppDeviceId = x.WhatsAppDeviceId
        WHERE xd.ProviderAccountId = @Account AND x.WhatsAppDeviceRouteId <> @Route AND x.OperationCode = @Operation
            AND x.BranchScope = @Branch AND x.DestinationType = @Destination AND x.Priority = @Priority);
""";
}
