/*
 * Read-only view of outbound messages: a page of list items per request, and details for one
 * outbound message id.
 */
using Cyrilia.WhatsApp.Application.Messages;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IMessageReadStore
{
    Task<IReadOnlyList<MessageListItem>> ReadPageAsync(
        MessagePageRequest request,
        CancellationToken cancellationToken);

    Task<MessageDetails> ReadDetailsAsync(
        long outboundMessageId,
        CancellationToken cancellationToken);
}
