/*
 * Read-only view of incoming messages: a page of list items for a request, and full details by
 * incoming message id.
 */
using Cyrilia.WhatsApp.Application.Messages;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IIncomingMessageReadStore
{
    Task<IReadOnlyList<IncomingMessageListItem>> ReadPageAsync(
        IncomingMessagePageRequest request,
        CancellationToken cancellationToken);

    Task<IncomingMessageDetails> ReadDetailsAsync(
        long incomingMessageId,
        CancellationToken cancellationToken);
}
