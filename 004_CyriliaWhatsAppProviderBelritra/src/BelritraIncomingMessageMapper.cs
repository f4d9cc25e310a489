/*
 * Checks an incoming message against a fixed set of rules and, if it passes, turns it into a
 * ProviderIncomingMessage. TryMap calls Validate first. On the first failed rule it returns false,
 * with a null result and the reason text. Otherwise it works out the group flag, sender, group
 * participant, session reference, suffix-free ids and a UTC timestamp. IsUnsupportedDestination is
 * a separate check on chat ids that TryMap does not use.
 */
using System;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Provider.Belritra;

internal static class BelritraIncomingMessageMapper
{
    internal const int SupportedContractVersion = 1;

    public static bool TryMap(
        WaMessage source,
        DateTimeOffset now,
        out ProviderIncomingMessage? result,
        out string? rejectionReason)
    {
        result = null;
        rejectionReason = Validate(source);
        if (rejectionReason is not null) return false;

        // A message counts as a group message when IsGroup is true, or when IsGroup is null or
        // false but ChatId ends in "@g.us" (any case). Validate has already ensured ChatId is not
        // blank.
        var isGroup = source.IsGroup == true ||
            source.ChatId.EndsWith("@g.us", StringComparison.OrdinalIgnoreCase);
        // A non-blank From is used as is, untrimmed; otherwise the trimmed ChatId is used.
        var sender = FirstNonEmpty(source.From, source.ChatId);
        var actor = isGroup ? NullIfWhiteSpace(source.Participant) : null;
        // Timestamp precedence is MessageTime, then ReceivedAt, then the caller's now. The result
        // is converted to UTC below.
        var observedAt = source.MessageTime ?? source.ReceivedAt ?? now;
        var plainChatId = StripProviderSuffix(source.From);
        result = new ProviderIncomingMessage(
            source.MessageId,
            source.ChatId,
            isGroup,
            sender,
            plainChatId,
            actor,
            isGroup ? StripProviderSuffix(actor) : null,
            SessionReference(source),
            source.Body ?? string.Empty,
            source.ReplyToMessageId,
            observedAt.UtcDateTime,
            source.EventId);
        return true;
    }

    public static bool IsUnsupportedDestination(string chatId) =>
        string.Equals(chatId, "status@broadcast", StringComparison.OrdinalIgnoreCase) ||
        chatId.EndsWith("@broadcast", StringComparison.OrdinalIgnoreCase) ||
        chatId.EndsWith("@newsletter", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rules run in order and only the first failure is reported. The null check must come first
    /// because the later checks read properties.
    /// </summary>
    private static string? Validate(WaMessage? source)
    {
        if (source is null) return "Payload is null.";
        if (source.ContractVersion != SupportedContractVersion)
            return "Unsupported or missing contractVersion.";
        if (string.IsNullOrWhiteSpace(source.EventId)) return "eventId is required.";
        if (source.EventId.Length > 200) return "eventId exceeds 200 characters.";
        var sessionReference = SessionReference(source);
        if (string.IsNullOrWhiteSpace(sessionReference))
            return "sessionId or sessionName is required.";
        if (sessionReference.Length > 200) return "sessionId or sessionName exceeds 200 characters.";
        if (string.IsNullOrWhiteSpace(source.MessageId)) return "messageId is required.";
        if (source.MessageId.Length > 200) return "messageId exceeds 200 characters.";
        if (string.IsNullOrWhiteSpace(source.ChatId)) return "chatId is required.";
        if (source.ChatId.Length > 250) return "chatId exceeds 250 characters.";
        return null;
    }

    /// <summary>
    /// Cuts at the first '@'. "abc@x@y" becomes "abc". A value with no '@', or with '@' at index 0,
    /// comes back whole. Blank input gives null. Nothing is trimmed.
    /// </summary>
    private static string? StripProviderSuffix(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var separator = value.IndexOf('@');
        return separator > 0 ? value[..separator] : value;
    }

    /// <summary>
    /// The null-forgiving operator hides that the result is null when both values are blank.
    /// </summary>
    private static string FirstNonEmpty(string first, string? second) =>
        string.IsNullOrWhiteSpace(first) ? NullIfWhiteSpace(second)! : first;

    /// <summary>
    /// Precedence is SessionId, then WaSessionId, then SessionName. The result is trimmed, or null
    /// when all three are blank.
    /// </summary>
    private static string? SessionReference(WaMessage source) =>
        NullIfWhiteSpace(FirstNonEmpty(source.SessionId,
            FirstNonEmpty(source.WaSessionId, source.SessionName)));

    private static string? NullIfWhiteSpace(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
