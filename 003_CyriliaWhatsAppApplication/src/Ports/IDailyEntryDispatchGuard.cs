/*
 * Daily-entry dispatch guard: checks the source for an outbound message id, or defers a claimed
 * message with a reason and reports the result as a bool.
 */
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Messaging;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IDailyEntryDispatchGuard
{
    Task<DailyEntrySourceCheck> CheckAsync(
        long outboundMessageId,
        CancellationToken ct);

    Task<bool> DeferAsync(
        ClaimedOutboundMessage message,
        string reason,
        CancellationToken ct);
}
