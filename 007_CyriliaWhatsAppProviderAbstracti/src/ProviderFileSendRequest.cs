/*
 * Immutable record for sending one file, with its bytes passed as a base64 string; Priority
 * defaults to 0 and ReplyMessageId to null.
 */
namespace Cyrilia.WhatsApp.Provider.Abstractions;

public sealed record ProviderFileSendRequest(
    string DeviceId,
    string Recipient,
    string FileName,
    string ContentBase64,
    string? Caption,
    string? ReceiverName,
    string ReferenceId,
    int Priority = 0,
    string? ReplyMessageId = null);
