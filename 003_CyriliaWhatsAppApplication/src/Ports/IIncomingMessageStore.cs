/*
 * Persists one incoming message envelope and returns an IncomingPersistResult for it.
 */
using Cyrilia.WhatsApp.Application.AutoReply;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IIncomingMessageStore
{
    Task<IncomingPersistResult> PersistAsync(
        IncomingMessageEnvelope message,
        CancellationToken cancellationToken);
}
