/*
 * Configured auto-reply command: id, action code, optional legacy number, service name, handler
 * kind and optional static text.
 */
using Cyrilia.WhatsApp.Domain.AutoReply;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed record AutoReplyCommandDefinition(
    long AutoReplyCommandId,
    string ActionCode,
    int? LegacyNumber,
    string ServiceName,
    AutoReplyHandlerKind HandlerKind,
    string? StaticText);
