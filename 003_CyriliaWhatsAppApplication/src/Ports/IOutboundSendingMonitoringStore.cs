using Cyrilia.WhatsApp.Application.Diagnostics;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>Read-only Sending-row metadata joined to safe Exchange review context.  Implementations must
/// never expose recipients, final send targets, provider targets, message bodies, attempt text or job input.</summary>
public interface IOutboundSendingMonitoringStore
{
    /// <summary>
    /// maximumAttempts caps how many attempts the snapshot includes.
    /// </summary>
    Task<OutboundSendingMonitoringSnapshot> ReadAsync(
        int maximumAttempts,
        CancellationToken cancellationToken);
}
