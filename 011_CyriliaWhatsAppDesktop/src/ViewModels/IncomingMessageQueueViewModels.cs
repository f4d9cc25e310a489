/*
 * Turns stored inbound message records into display values for a queue list and a details view.
 * Both view models show blank text fields as a dash and convert stored timestamps to local time,
 * treating a timestamp with no kind as UTC. IncomingMessageLabels supplies the state names and a
 * reason line: a known stored error string becomes a fixed explanation, an exception-style string
 * is reduced to its short type name, and any other text is shown flattened and shortened. When
 * nothing is stored, the reason comes from the message state alone.
 */
using System;
using System.Linq;
using Cyrilia.WhatsApp.Application.Messages;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Domain.AutoReply;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// Complete local inbound item. The Desktop application does not receive
/// provider message objects or raw payloads in this read model.
/// </summary>
public sealed class IncomingMessageDetailsViewModel
{
    private readonly IncomingMessageDetails _details;

    public IncomingMessageDetailsViewModel(IncomingMessageDetails details)
    {
        _details = details;
    }

    public long Id => _details.Id;
    public string ProviderEventId => Display(_details.ProviderEventId);
    public string? ProviderMessageId => _details.ProviderMessageId;
    public string ConversationId => Display(_details.ProviderConversationId);
    /// <summary>
    /// Any value other than Group gets the private label here, while the row view model falls back
    /// to the enum name for values it does not know.
    /// </summary>
    public string ConversationTypeLabel => _details.ConversationType == IncomingConversationType.Group
        ? "مجموعة"
        : "فردية";
    public string Sender => _details.SenderAddress;
    public string SenderPhone => Display(_details.SenderNormalizedPhone);
    public string GroupMember => Display(_details.GroupMemberAddress);
    public string GroupMemberPhone => Display(_details.GroupMemberNormalizedPhone);
    public string ReceiverDevice => Display(_details.ReceiverDeviceAddress);
    public string? MessageText => _details.MessageText;
    public string ReplyToProviderMessageId => Display(_details.ReplyToProviderMessageId);
    public string StateLabel => IncomingMessageLabels.State(_details.State);
    public DateTime ReceivedLocal => AsUtc(_details.ReceivedUtc).ToLocalTime();
    public DateTime AvailableLocal => AsUtc(_details.AvailableUtc).ToLocalTime();
    public int AttemptCount => _details.AttemptCount;
    public string LastError => Display(_details.LastError);
    public string StateReason => IncomingMessageLabels.Reason(_details.State, _details.LastError);
    public DateTime? CompletedLocal => _details.CompletedUtc is { } value
        ? AsUtc(value).ToLocalTime()
        : null;
    public DateTime CreatedLocal => AsUtc(_details.CreatedUtc).ToLocalTime();

    /// <summary>
    /// A value with no kind is taken as UTC as it stands; for example 10:00 Unspecified becomes
    /// 10:00 UTC and shows as 13:00 on a UTC+3 machine. A Local value is converted to UTC first, so
    /// no zone offset is applied twice.
    /// </summary>
    private static DateTime AsUtc(DateTime value) => value.Kind == DateTimeKind.Unspecified
        ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
        : value.ToUniversalTime();
    /// <summary>
    /// Null, empty and whitespace-only values all display as a single dash.
    /// </summary>
    private static string Display(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;
}

/// <summary>
/// Projection over already-filtered local inbound data. It intentionally does
/// not expose message bodies, raw payloads, command tokens, or outbound queue
/// identifiers.
/// </summary>
public sealed class IncomingMessageRowViewModel
{
    private readonly IncomingMessageListItem _item;

    public IncomingMessageRowViewModel(IncomingMessageListItem item)
    {
        _item = item;
    }

    public long Id => _item.Id;
    public string ProviderEventId => Display(_item.ProviderEventId);
    public string? ProviderMessageId => _item.ProviderMessageId;
    public string ConversationId => Display(_item.ProviderConversationId);
    /// <summary>
    /// Unrecognised enum values show their raw name, not a guessed label.
    /// </summary>
    public string ConversationTypeLabel => _item.ConversationType switch
    {
        IncomingConversationType.Private => "فردية",
        IncomingConversationType.Group => "مجموعة",
        _ => _item.ConversationType.ToString()
    };
    public string Sender => _item.SenderAddress;
    public string ReceiverDevice => Display(_item.ReceiverDeviceAddress);
    public IncomingMessageState State => _item.State;
    public string StateLabel => IncomingMessageLabels.State(_item.State);
    public DateTime ReceivedLocal => AsUtc(_item.ReceivedUtc).ToLocalTime();
    public int AttemptCount => _item.AttemptCount;
    public string LastError => Display(_item.LastError);
    public string StateReason => IncomingMessageLabels.Reason(_item.State, _item.LastError);
    public DateTime? CompletedLocal => _item.CompletedUtc is { } value
        ? AsUtc(value).ToLocalTime()
        : null;

    private static DateTime AsUtc(DateTime value) => value.Kind == DateTimeKind.Unspecified
        ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
        : value.ToUniversalTime();
    private static string Display(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value;
}

internal static class IncomingMessageLabels
{
    /// <summary>
    /// Maps the repeated persisted sentinel branches to readable Arabic
    /// explanations.
    /// </summary>
    public static string Reason(IncomingMessageState state, string? lastError)
    {
        // A stored reason takes priority over the state's default text.
        var friendly = FriendlyStoredReason(lastError);
        if (friendly is not null)
        {
            // A Received message that already has a stored reason has been returned to the queue,
            // so the reason gets a prefix saying it awaits reprocessing.
            return state == IncomingMessageState.Received
                ? "بانتظار إعادة المعالجة بعد: " + friendly
                : friendly;
        }

        return state switch
        {
            IncomingMessageState.Received => "محفوظة وتنتظر بدء المعالجة.",
            IncomingMessageState.Claimed => ReplacementText.IncomingClaimedReason,
            IncomingMessageState.RequestCreated => "تم التعرف على الأمر وإنشاء طلب الرد الآلي.",
            IncomingMessageState.Ignored => "تجاهلها النظام لأنها لا تطابق شروط الرد الآلي.",
            IncomingMessageState.Failed => "فشلت المعالجة بعد استنفاد المحاولات.",
            _ => "لا يوجد سبب إضافي مسجل."
        };
    }

    public static string State(IncomingMessageState state) => state switch
    {
        IncomingMessageState.Received => "مستلمة",
        IncomingMessageState.Claimed => "قيد المعالجة",
        IncomingMessageState.RequestCreated => "تم إنشاء الطلب",
        IncomingMessageState.Ignored => "متجاهلة",
        IncomingMessageState.Failed => "فشلت",
        _ => state.ToString()
    };

    private static string? FriendlyStoredReason(string? value)
    {
        // Returning null makes Reason use the state's default explanation.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // The stored text is trimmed, then matched exactly and case-sensitively against known
        // reason strings; any variation falls through to SafeStoredReason.
        var reason = value.Trim();
        return reason switch
        {
            "Incoming message has no command token." or "Empty command token."
                => "لا تحتوي الرسالة على أمر معروف للرد الآلي.",
            "Auto Reply is disabled globally." => "الرد الآلي معطل على مستوى النظام.",
            "Unsupported conversation type." => "نوع المحادثة غير مدعوم.",
            "Private sender phone is not normalized."
                => ReplacementText.InvalidSenderPhone,
            "Sender phone is not linked to an Auto Reply account."
                => "رقم المرسل غير مرتبط بحساب مفعّل للرد الآلي.",
            "Provider group id is missing."
                => "معرّف مجموعة المزود غير موجود.",
            "WhatsApp group is not configured."
                => "مجموعة WhatsApp غير مهيأة في النظام.",
            "Auto Reply is disabled for this group."
                => "الرد الآلي معطل لهذه المجموعة.",
            "Group member phone is not available."
                => "رقم عضو المجموعة غير متاح.",
            "Group member is not in the Auto Reply allow-list."
                => "عضو المجموعة غير موجود في قائمة السماح للرد الآلي.",
            "Group has no enabled Auto Reply accounts."
                => "لا توجد حسابات رد آلي مفعّلة لهذه المجموعة.",
            "Auto Reply is not allowed for this sender/group."
                => "الرد الآلي غير مسموح لهذا المرسل أو المجموعة.",
            "Lease expired and was recovered."
                => "انتهت مهلة حجز المعالجة وأعيدت الرسالة إلى قائمة الانتظار.",
            _ => SafeStoredReason(reason)
        };
    }

    /// <summary>
    /// Shows an unmatched stored reason without exposing a full exception message or multi-line
    /// text.
    /// </summary>
    private static string SafeStoredReason(string reason)
    {
        var separator = reason.IndexOf(':');
        // The colon must come after at least one character and before position 160. For example
        // "System.TimeoutException: timed out" has its colon at index 23, so the prefix is checked
        // as an exception type name.
        if (separator > 0 && separator < 160)
        {
            var exceptionType = reason[..separator].Trim();
            // The prefix must end in "Exception" and contain only letters, digits, dots and
            // underscores; anything else, such as a prefix with spaces, is treated as plain text.
            if (exceptionType.EndsWith("Exception", StringComparison.Ordinal) &&
                exceptionType.All(character =>
                    char.IsLetterOrDigit(character) || character is '.' or '_'))
            {
                // Only the last dotted segment is shown, so "System.TimeoutException" becomes
                // "TimeoutException" inside the failure text.
                return "فشلت المعالجة (" +
                    exceptionType.Split('.').Last() +
                    ").";
            }
        }

        var compact = reason.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Line breaks become spaces, and text over 200 characters is cut to its first 197 plus
        // "...", so the result is never longer than 200.
        return compact.Length <= 200 ? compact : compact[..197] + "...";
    }
}
