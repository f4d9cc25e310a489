/*
 * Describes one chat message as a JSON payload for System.Text.Json. Each property binds to the
 * name in its JsonPropertyName attribute, so renaming a C# property leaves the wire format
 * unchanged, while editing an attribute string changes it.
 */
using System;
using System.Text.Json.Serialization;

namespace Cyrilia.WhatsApp.Provider.Belritra
{
#nullable disable
    /// <summary>
    /// As a sealed record with init-only setters, instances compare by value across every property
    /// and are altered by copying with a with expression rather than in place.
    /// </summary>
    public sealed record WaMessage
    {
        /// <summary>
        /// Value-type properties are nullable so a field absent from the JSON stays null rather
        /// than becoming zero or false, letting callers tell missing from default.
        /// </summary>
        [JsonPropertyName("contractVersion")]
        public int? ContractVersion { get; init; }
        [JsonPropertyName("eventId")]
        public string EventId { get; init; }
        [JsonPropertyName("waInstanceId")]
        public string WaInstanceId { get; init; }
        [JsonPropertyName("sessionId")]
        public string SessionId { get; init; }
        [JsonPropertyName("sessionName")]
        public string SessionName { get; init; }
        [JsonPropertyName("waSessionId")]
        public string WaSessionId { get; init; }
        [JsonPropertyName("messageId")]
        public string MessageId { get; init; }
        /// <summary>
        /// ReceivedAt and MessageTime parse from ISO 8601 date-time text, and text in another
        /// format makes deserialization throw a JsonException.
        /// </summary>
        [JsonPropertyName("receivedAt")]
        public DateTimeOffset? ReceivedAt { get; init; }
        [JsonPropertyName("messageTime")]
        public DateTimeOffset? MessageTime { get; init; }
        [JsonPropertyName("chatId")]
        public string ChatId { get; init; }
        [JsonPropertyName("accountId")]
        public string AccountId { get; init; }
        [JsonPropertyName("isGroup")]
        public bool? IsGroup { get; init; }
        [JsonPropertyName("from")]
        public string From { get; init; }
        [JsonPropertyName("to")]
        public string To { get; init; }
        [JsonPropertyName("participant")]
        public string Participant { get; init; }
        [JsonPropertyName("fromMe")]
        public bool? FromMe { get; init; }
        [JsonPropertyName("body")]
        public string Body { get; init; }
        [JsonPropertyName("replyToMessageId")]
        public string ReplyToMessageId { get; init; }
        [JsonPropertyName("hasMedia")]
        public bool? HasMedia { get; init; }
        /// <summary>
        /// Media binds a nested JSON object and stays null when the key is absent or null.
        /// </summary>
        [JsonPropertyName("media")]
        public WaMessageMedia Media { get; init; }
    }
}
