using System.Data;
using System.Globalization;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// Picks the enabled route of a connected device on the enabled provider account. An exact
/// operation beats "*", then an exact branch beats "*", then the lower priority number wins.
/// Destination 0 serves every recipient type. No match gives null.
/// </summary>
public sealed class WhatsAppDeviceRouter(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : IWhatsAppDeviceRouter
{
    public async Task<WhatsAppDeviceRouteResolution> ResolveAsync(WhatsAppDeviceRouteRequest request, CancellationToken cancellationToken) =>
        (await StoreSql.ListAsync(connectionFactory, dialect, """
SELECT TOP (1) d.WhatsAppDeviceId, r.WhatsAppDeviceRouteId, d.ProviderSessionId, d.PhoneE164, r.OperationCode, r.BranchScope, r.Priority
FROM dbo.WhatsAppDeviceRoute r
JOIN dbo.WhatsAppDevice d ON d.WhatsAppDeviceId = r.WhatsAppDeviceId AND d.IsConnected = 1
JOIN dbo.ProviderAccount a ON a.ProviderAccountId = d.ProviderAccountId AND a.IsEnabled = 1
WHERE r.IsEnabled = 1 AND r.OperationCode IN (@Operation, N'*') AND r.BranchScope IN (ISNULL(@Branch, N'*'), N'*')
    AND r.DestinationType IN (0, @Destination)
ORDER BY CASE WHEN r.OperationCode = N'*' THEN 1 ELSE 0 END, CASE WHEN r.BranchScope = N'*' THEN 1 ELSE 0 END,
    r.Priority, r.WhatsAppDeviceRouteId;
""", r => new WhatsAppDeviceRouteResolution(r.Long("WhatsAppDeviceId")!.Value, r.Long("WhatsAppDeviceRouteId")!.Value,
            r.Guid("ProviderSessionId")!.Value.ToString("D", CultureInfo.InvariantCulture), r.Str("PhoneE164") ?? "", r.Str("OperationCode")!,
            r.Str("BranchScope")!, r.Int("Priority")!.Value), cancellationToken,
            ("Operation", DbType.String, request.OperationCode), ("Branch", DbType.String, request.BranchReference),
            ("Destination", DbType.Byte, (byte)request.RecipientType)).ConfigureAwait(false)).FirstOrDefault()!;
}
