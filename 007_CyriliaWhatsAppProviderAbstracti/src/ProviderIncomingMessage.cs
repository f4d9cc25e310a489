/*
 * Immutable record describing one received message, with an IsGroup flag and separate sender and
 * group-member fields; every string field is nullable, and ProviderEventId defaults to null.
 */
using System;

namespace Cyrilia.WhatsApp.Provider.Abstractions;

public sealed record ProviderIncomingMessage(
    string? ProviderMessageId,
    string? ProviderConversationId,
    bool IsGroup,
    string? SenderAddress,
    string? SenderPhone,
    string? GroupMemberAddress,
    string? GroupMemberPhone,
    string? ReceiverDeviceAddress,
    string? Content,
    string? ReplyToProviderMessageId,
    DateTime ReceivedUtc,
    string? ProviderEventId = null);
