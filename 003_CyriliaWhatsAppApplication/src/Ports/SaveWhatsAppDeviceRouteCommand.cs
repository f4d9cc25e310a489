using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>
/// DestinationType and Priority are kept as given; no range is checked here.
/// </summary>
public sealed record SaveWhatsAppDeviceRouteCommand(long ProviderAccountId, Guid ProviderSessionId, string OperationCode, string BranchScope, byte DestinationType, int Priority);
