/*
 * Maps one incoming message from the JSON wire format, with each field bound to an explicit name.
 * Every property is nullable, so a missing field reads as null instead of 0 or false.
 */
using System;
using System.Text.Json.Serialization;

namespace Cyrilia.WhatsApp.Provider.Belritra;

/// <summary>
/// Record equality compares every property. Media is a class, so two messages count as equal only
/// when they share the same Media instance.
/// </summary>
public sealed record WaMessage
{
    /// <summary>
    /// Staying null when the field is absent lets callers tell a missing version apart from version
    /// 0.
    /// </summary>
    [JsonPropertyName("contractVersion")] public int? ContractVersion { get; init; }
    [JsonPropertyName("eventId")] public string? EventId { get; init; }
    [JsonPropertyName("waInstanceId")] public string? WaInstanceId { get; init; }
    [JsonPropertyName("sessionId")] public string? SessionId { get; init; }
    [JsonPropertyName("sessionName")] public string? SessionName { get; init; }
    [JsonPropertyName("waSessionId")] public string? WaSessionId { get; init; }
    [JsonPropertyName("messageId")] public string? MessageId { get; init; }
    /// <summary>
    /// System.Text.Json reads DateTimeOffset from ISO 8601 text, so a value in any other format
    /// makes deserialization throw.
    /// </summary>
    [JsonPropertyName("receivedAt")] public DateTimeOffset? ReceivedAt { get; init; }
    [JsonPropertyName("messageTime")] public DateTimeOffset? MessageTime { get; init; }
    [JsonPropertyName("chatId")] public string? ChatId { get; init; }
    [JsonPropertyName("accountId")] public string? AccountId { get; init; }
    [JsonPropertyName("isGroup")] public bool? IsGroup { get; init; }
    [JsonPropertyName("from")] public string? From { get; init; }
    [JsonPropertyName("to")] public string? To { get; init; }
    [JsonPropertyName("participant")] public string? Participant { get; init; }
    [JsonPropertyName("fromMe")] public bool? FromMe { get; init; }
    [JsonPropertyName("body")] public string? Body { get; init; }
    [JsonPropertyName("replyToMessageId")] public string? ReplyToMessageId { get; init; }
    /// <summary>
    /// HasMedia and Media are read independently, so either one can be present without the other.
    /// </summary>
    [JsonPropertyName("hasMedia")] public bool? HasMedia { get; init; }
    [JsonPropertyName("media")] public WaMessageMedia? Media { get; init; }
}

/// <summary>
/// A sealed class rather than a record, so it uses reference equality.
/// </summary>
public sealed class WaMessageMedia
{
    [JsonPropertyName("url")] public string? Url { get; init; }
    [JsonPropertyName("mimeType")] public string? MimeType { get; init; }
    [JsonPropertyName("fileName")] public string? FileName { get; init; }
}
