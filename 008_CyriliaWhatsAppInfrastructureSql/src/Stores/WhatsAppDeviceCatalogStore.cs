using System.Data;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// One dbo.WhatsAppDevice row per provider session, with one route (dbo.WhatsAppDeviceRoute) that
/// starts as "*" / "*" / any destination / priority 100. Sessions missing from a synchronization are
/// kept but marked disconnected.
/// </summary>
public sealed class WhatsAppDeviceCatalogStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IWhatsAppDeviceCatalogStore
{
    public async Task SynchronizeAsync(long providerAccountId, IReadOnlyList<ProviderWhatsAppSession> sessions, CancellationToken cancellationToken)
    {
        await using var connection = await connectionFactory.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);
        await StoreSql.ExecuteAsync(connection, transaction, dialect, """
DECLARE @Resource nvarchar(100) = N'Cyrilia.WhatsAppDevice.' + CONVERT(nvarchar(20), @Account);
EXEC sys.sp_getapplock @Resource = @Resource, @LockMode = N'Exclusive', @LockOwner = N'Transaction', @LockTimeout = 10000;
UPDATE dbo.WhatsAppDevice SET IsConnected = 0 WHERE ProviderAccountId = @Account;
""", cancellationToken, ("Account", DbType.Int64, providerAccountId)).ConfigureAwait(false);
        foreach (var session in sessions)
            await StoreSql.ExecuteAsync(connection, transaction, dialect, """
UPDATE dbo.WhatsAppDevice SET SessionName = @Name, PhoneE164 = @Phone, ProviderStatus = @Status, IsConnected = @Connected,
    LastRefreshedUtc = SYSUTCDATETIME()
WHERE ProviderAccountId = @Account AND ProviderSessionId = @Session;
IF @@ROWCOUNT = 0
    INSERT dbo.WhatsAppDevice(ProviderAccountId, ProviderSessionId, SessionName, PhoneE164, ProviderStatus, IsConnected, LastRefreshedUtc)
    VALUES(@Account, @Session, @Name, @Phone, @Status, @Connected, SYSUTCDATETIME());
INSERT dbo.WhatsAppDeviceRoute(WhatsAppDeviceId)
SELECT d.WhatsAppDeviceId FROM dbo.WhatsAppDevice d
WHERE d.ProviderAccountId = @Account AND d.ProviderSessionId = @Session
    AND NOT EXISTS (SELECT 1 FROM dbo.WhatsAppDeviceRoute r WHERE r.WhatsAppDeviceId = d.WhatsAppDeviceId);
""", cancellationToken, ("Account", DbType.Int64, providerAccountId), ("Session", DbType.Guid, session.Id),
                ("Name", DbType.String, session.Name), ("Phone", DbType.String, session.PhoneNumber), ("Status", DbType.String, session.Status),
                ("Connected", DbType.Boolean, session.IsActive)).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<WhatsAppDeviceRouteRow>> ReadRoutesAsync(long providerAccountId, CancellationToken cancellationToken) =>
        await StoreSql.ListAsync(connectionFactory, dialect, """
SELECT r.WhatsAppDeviceRouteId, d.ProviderSessionId, d.SessionName, d.PhoneE164, r.OperationCode, r.BranchScope, r.DestinationType,
    r.Priority, r.IsEnabled, d.IsConnected
FROM dbo.WhatsAppDevice d JOIN dbo.WhatsAppDeviceRoute r ON r.WhatsAppDeviceId = d.WhatsAppDeviceId
WHERE d.ProviderAccountId = @Account AND d.LastRefreshedUtc IS NOT NULL
ORDER BY r.Priority, r.WhatsAppDeviceRouteId;
""", r => new WhatsAppDeviceRouteRow(r.Long("WhatsAppDeviceRouteId")!.Value, r.Guid("ProviderSessionId")!.Value, r.Str("SessionName") ?? "",
            r.Str("PhoneE164") ?? "", r.Str("OperationCode")!, r.Str("BranchScope")!, r.Byte("DestinationType")!.Value, r.Int("Priority")!.Value,
            r.Bool("IsEnabled"), r.Bool("IsConnected")), cancellationToken, ("Account", DbType.Int64, providerAccountId)).ConfigureAwait(false);

    public Task SaveRouteAsync(SaveWhatsAppDeviceRouteCommand command, CancellationToken cancellationToken) =>
        StoreSql.ExecuteAsync(connectionFactory, dialect, """
UPDATE r SET OperationCode = @Operation, BranchScope = @Branch, DestinationType = @Destination, Priority = @Priority, UpdatedUtc = SYSUTCDATETIME()
FROM dbo.WhatsAppDeviceRoute r JOIN dbo.WhatsAppDevice d ON d.WhatsAppDeviceId = r.WhatsAppDeviceId
WHERE d.ProviderAccountId = @Account AND d.ProviderSessionId = @Session;
""", cancellationToken, ("Operation", DbType.String, command.OperationCode.Trim()), ("Branch", DbType.String, command.BranchScope.Trim()),
            ("Destination", DbType.Byte, command.DestinationType), ("Priority", DbType.Int32, command.Priority),
            ("Account", DbType.Int64, command.ProviderAccountId), ("Session", DbType.Guid, command.ProviderSessionId));
}
