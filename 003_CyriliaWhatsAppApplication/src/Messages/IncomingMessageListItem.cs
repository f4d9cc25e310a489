/*
 * Read-only summary of one incoming message: its provider ids, conversation and addresses,
 * processing state, attempt count, last error and timestamps.
 */
using Cyrilia.WhatsApp.Domain.AutoReply;

namespace Cyrilia.WhatsApp.Application.Messages;

/// <summary>
/// LastError, ProviderEventId and CompletedUtc are nullable; the other fields are always set.
/// </summary>
public sealed record IncomingMessageListItem(
    long Id,
    string ProviderMessageId,
    string? ProviderEventId,
    string ProviderConversationId,
    IncomingConversationType ConversationType,
    string SenderAddress,
    string ReceiverDeviceAddress,
    IncomingMessageState State,
    DateTime ReceivedUtc,
    int AttemptCount,
    string? LastError,
    DateTime? CompletedUtc);
