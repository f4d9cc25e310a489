using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>
/// DestinationType and Priority are kept as given; no range is checked here. Without a route id
/// a new route is added; with one, that route is updated if its row version still matches.
/// </summary>
public sealed record SaveWhatsAppDeviceRouteCommand(long ProviderAccountId, Guid ProviderSessionId, string OperationCode, string BranchScope, byte DestinationType, int Priority,
    long? DeviceRouteId = null, byte[]? RowVersion = null);
