/*
 * Query for one page of incoming messages: a page size, an optional message-id cursor, and
 * optional filters that all default to null.
 */
using Cyrilia.WhatsApp.Domain.AutoReply;

namespace Cyrilia.WhatsApp.Application.Messages;

public sealed record IncomingMessagePageRequest(
    int PageSize,
    long? BeforeMessageId = null,
    IncomingMessageState? State = null,
    string? SenderContains = null,
    string? ConversationContains = null,
    string? EventIdContains = null,
    DateTime? ReceivedFromUtc = null,
    DateTime? ReceivedToUtcExclusive = null);
