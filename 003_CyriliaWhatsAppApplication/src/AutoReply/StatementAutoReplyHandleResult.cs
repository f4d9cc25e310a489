/*
 * A result record pairing an outbound message ID with a response description and a document flag.
 */
namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed record StatementAutoReplyHandleResult(
    long OutboundMessageId,
    string ResponseDescription,
    bool IsDocument);
