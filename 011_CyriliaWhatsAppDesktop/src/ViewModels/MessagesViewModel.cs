/*
 * Turns outbound message list items into display rows for a messages screen, with Arabic labels
 * for state, review status and failure reasons. MessageRowViewModel wraps one MessageListItem and
 * computes each property from it on every read, showing "—" where a value is absent. Its
 * StateReason asks OutboundMessageLabels.TemplateReason first and uses Reason only when that
 * returns null. Reason then tries FriendlyErrorCode on the last error code before a per-state
 * default. MessageReportStateOption pairs a nullable state with its display label.
 */
using System;
using System.Linq;
using Cyrilia.WhatsApp.Application.Messages;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed record MessageReportStateOption(OutboundMessageState? Value, string Label);

/// <summary>
/// Keeps only the wrapped item, so every property is worked out from it on each read and nothing is
/// cached.
/// </summary>
public sealed class MessageRowViewModel
{
    private readonly MessageListItem _item;

    public MessageRowViewModel(MessageListItem item) => _item = item;

    public long Id => _item.Id;

    public string AccountName => _item.AccountName ?? "—";

    public string AccountNumber => _item.AccountNumber ?? string.Empty;

    public string SessionLabel => MessageIdentityLabels.Session(_item.SessionSnapshot);

    public string Recipient => _item.Recipient;

    public string Operation => _item.Operation;

    public OutboundMessageState State => _item.State;

    public MessageAttentionSnapshot? Attention => _item.Attention;

    /// <summary>
    /// A message with no attention record shows "—". Otherwise the label depends only on
    /// IsReviewed, not on the note or reviewer.
    /// </summary>
    public string AttentionLabel => _item.Attention is null
        ? "—"
        : _item.Attention.IsReviewed ? "تمت المراجعة" : "تحتاج متابعة";

    public string ReviewedBy => _item.Attention?.ReviewedBy ?? "—";

    /// <summary>
    /// Null when there is no attention record or it has no review time. Otherwise the stored UTC
    /// time is converted to the machine's local zone.
    /// </summary>
    public DateTime? ReviewedLocal => _item.Attention?.ReviewedUtc?.ToLocalTime();

    public string ReviewNote => _item.Attention?.Note ?? "—";

    public string ReplacementMessageId => _item.Attention?.ReplacementMessageId?.ToString() ?? "—";

    public bool IsTemplate => _item.TemplateProgress is not null;

    /// <summary>
    /// Template messages and plain messages follow different cancel rules. A template message can
    /// be cancelled only while SubmitStartedUtc is null and the state is Pending, Claimed,
    /// RetryScheduled or NeedsAttention. For example, a Pending template whose submit has started
    /// returns false. A plain message can be cancelled in Pending, Preparing or RetryScheduled.
    /// </summary>
    public bool CanCancel => _item.TemplateProgress is not null
        ? _item.TemplateProgress.SubmitStartedUtc is null
          && _item.State is OutboundMessageState.Pending or OutboundMessageState.Claimed or OutboundMessageState.RetryScheduled or OutboundMessageState.NeedsAttention
        : _item.State is OutboundMessageState.Pending or OutboundMessageState.Preparing or OutboundMessageState.RetryScheduled;

    /// <summary>
    /// DeadLetter and NeedsAttention share one label. Any state not listed falls back to the enum
    /// member name.
    /// </summary>
    public string StateLabel => _item.State switch
    {
        OutboundMessageState.Pending => "قيد الانتظار",
        OutboundMessageState.Claimed => "محجوزة للإرسال",
        OutboundMessageState.Preparing => "قيد التجهيز",
        OutboundMessageState.Sending => "جارٍ الإرسال",
        OutboundMessageState.Sent => "تم الإرسال",
        OutboundMessageState.RetryScheduled => "إعادة محاولة",
        OutboundMessageState.Failed => "فشل",
        OutboundMessageState.DeadLetter => "تحتاج تدخل",
        OutboundMessageState.Cancelled => "ملغاة",
        OutboundMessageState.AwaitingProvider => "بانتظار Belritra",
        OutboundMessageState.NeedsAttention => "تحتاج تدخل",
        _ => _item.State.ToString()
    };

    public DateTime CreatedLocal => _item.CreatedUtc.ToLocalTime();

    public int AttemptCount => _item.AttemptCount;

    public string ResendOf => _item.ResendOfMessageId?.ToString() ?? "—";

    /// <summary>
    /// Template-specific text takes priority. The generic reason is used only when TemplateReason
    /// returns null.
    /// </summary>
    public string StateReason => OutboundMessageLabels.TemplateReason(_item.TemplateProgress, _item.State)
        ?? OutboundMessageLabels.Reason(_item.State, _item.LastErrorCode, _item.CancelReason);
}

internal static class OutboundMessageLabels
{
    /// <summary>
    /// One constant serves both the template path and the error-code path, so a duplicate rejection
    /// reads the same either way.
    /// </summary>
    private const string DuplicateReason = "رفض Belritra رسالة مكررة خلال فترة منع التكرار؛ لن تعاد المحاولة تلقائيًا.";

    public static string? TemplateReason(
        Cyrilia.WhatsApp.Application.Messages.TemplateMessageProgress? progress,
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState state)
    {
        // This is an exact, case-sensitive match on the progress code. FriendlyErrorCode
        // uppercases codes, so "Belritra:DuplicateMessage" in the last error code reaches the same
        // text through the "BELRITRA:DUPLICATEMESSAGE" entry.
        if (progress?.SafeErrorCode == "Belritra:DuplicateMessage"
            && (state is OutboundMessageState.Failed or OutboundMessageState.NeedsAttention))
            return DuplicateReason;
        // For NeedsAttention, an HTTP status of 401 or 403 wins over any error code. A code not in
        // the table, or a missing progress record, gets the general follow-up text. This branch
        // never returns null.
        if (state == OutboundMessageState.NeedsAttention)
        {
            if (progress is { LastHttpStatus: 401 })
                return "تعذر التحقق من تسجيل دخولك إلى خدمة الإرسال. سجّل الدخول مجددًا ثم حدّث حالة الطلب قبل إعادة الإرسال.";
            if (progress is { LastHttpStatus: 403 })
                return "لم تسمح خدمة الإرسال لحسابك بتنفيذ العملية. تواصل مع مسؤول الخدمة لمراجعة صلاحيات حسابك، ثم حدّث حالة الطلب قبل إعادة الإرسال.";
            return progress?.SafeErrorCode switch
            {
                "TEMPLATE_SESSION_REQUIRED" or "Belritra:TemplateSessionNotReady" =>
                    "تعذر تحديد جلسة WhatsApp جاهزة؛ راجع الجلسة ومسار الإرسال قبل إنشاء طلب جديد.",
                "TEMPLATE_RECIPIENT_INVALID" => "وجهة الرسالة غير صالحة؛ راجع الرقم أو معرّف المجموعة.",
                "TEMPLATE_PAYLOAD_INVALID" or "Belritra:TemplateInvalidInput" =>
                    "مدخلات القالب غير صالحة؛ راجع القالب والحقول قبل إنشاء طلب جديد.",
                "Belritra:TemplateNotFound" or "Belritra:TemplateReferenceUnavailable" or "Belritra:TemplateInvalidContent" =>
                    "القالب أو النسخة المنشورة غير متاحة؛ راجع اختيار القالب.",
                "Belritra:TemplateIdempotencyConflict" => "تعارض مع طلب سابق؛ راجع مرجع الطلب قبل إعادة الإرسال.",
                "PROVIDER_TRANSPORT_ERROR" or "PROVIDER_TIMEOUT" =>
                    "لم يتأكد وضع الطلب بسبب الاتصال؛ راجع الطلب لدى Belritra قبل إنشاء إرسال جديد.",
                "PROVIDER_INVALID_RESPONSE" => "تعذر تفسير حالة الطلب لدى Belritra؛ راجع مرجع الطلب مع الدعم.",
                _ => "تحتاج متابعة الطلب لدى Belritra إلى تدخل؛ لم يتأكد التسليم."
            };
        }
        // Without template progress, only AwaitingBelritraResult gets text here. Every other state
        // returns null so Reason supplies the label.
        if (progress is null)
            return state == OutboundMessageState.AwaitingProvider ? "بانتظار نتيجة Belritra؛ قبول الطلب لا يعني التسليم." : null;
        // With template progress present, Sent has its own confirmation text. Every state other
        // than Sent and AwaitingProvider returns null, so Reason supplies the label.
        if (state == OutboundMessageState.Sent) return "أكد Belritra التسليم بنجاح.";
        // While awaiting the provider, the text follows PreparationStatus. An unrecognised status
        // uses AcceptedUtc to pick between "still checking" (null) and "accepted but not yet
        // delivered".
        return state != OutboundMessageState.AwaitingProvider ? null : progress.PreparationStatus switch
        {
            "PendingPreparation" => "قبل Belritra الطلب؛ بانتظار بدء تجهيز المستند.",
            "Preparing" => "يجهّز Belritra المستند حاليًا.",
            "Prepared" => "اكتمل تجهيز المستند لدى Belritra؛ بانتظار إدراجه للتسليم.",
            "Enqueued" => "أُدرج المستند لدى Belritra؛ بانتظار تأكيد التسليم.",
            _ => progress.AcceptedUtc is null ? "جارٍ التحقق من نتيجة الطلب لدى Belritra."
                : "قبل Belritra الطلب؛ لم يتأكد التسليم بعد."
        };
    }

    /// <summary>
    /// The generic reason, used when TemplateReason has no text for the item.
    /// </summary>
    public static string Reason(OutboundMessageState state, string? lastErrorCode, string? cancelReason)
    {
        // Cancellation is checked before the error code, so a cancelled message never shows a
        // failure reason. A blank reason gets the default admin-cancel text; otherwise the trimmed
        // reason is quoted.
        if (state == OutboundMessageState.Cancelled)
        {
            return string.IsNullOrWhiteSpace(cancelReason)
                ? "ألغيت الرسالة بطلب مستخدم الإدارة."
                : $"ألغيت الرسالة: {cancelReason.Trim()}";
        }

        // A mapped error code is shown only for RetryScheduled, Failed and DeadLetter. In other
        // states the per-state text is used even when an error code is stored.
        var mapped = FriendlyErrorCode(lastErrorCode);
        if (mapped is not null && state is OutboundMessageState.RetryScheduled or OutboundMessageState.Failed or OutboundMessageState.DeadLetter)
            return mapped;

        return state switch
        {
            OutboundMessageState.Pending => "بانتظار موعد الإرسال.",
            OutboundMessageState.Claimed => ReplacementText.MessageClaimedReason,
            OutboundMessageState.Preparing => "يجري تجهيز النص أو المرفق للإرسال.",
            OutboundMessageState.Sending => "يجري إرسالها إلى مزود WhatsApp.",
            OutboundMessageState.Sent => "قبل مزود WhatsApp الرسالة بنجاح.",
            OutboundMessageState.RetryScheduled => "فشلت محاولة مؤقتًا وحدد النظام محاولة أخرى.",
            OutboundMessageState.Failed => "فشل الإرسال ولم تكتمل العملية.",
            OutboundMessageState.DeadLetter => "استنفدت محاولات الإرسال وتحتاج إلى تدخل.",
            _ => "لا يوجد سبب إضافي مسجل."
        };
    }

    /// <summary>
    /// Returns null for null, empty or whitespace input. Other input is trimmed and uppercased
    /// before matching, so " timeout " and "Timeout" both reach the TIMEOUT entry.
    /// </summary>
    private static string? FriendlyErrorCode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var normalized = value.Trim().ToUpperInvariant();
        return normalized switch
        {
            "TIMEOUT" or "TASKCANCELEDEXCEPTION" => "انتهت مهلة الاتصال؛ ستتم إعادة المحاولة حسب السياسة.",
            "HTTPREQUESTEXCEPTION" => "تعذر الاتصال بخدمة المزود.",
            "NO_TOKEN" or "401" => "يلزم تسجيل الدخول إلى خدمة الإرسال. سجّل الدخول مجددًا ثم راجع حالة الرسالة.",
            "403" => "لم تسمح خدمة الإرسال لحسابك بإرسال الرسالة. تواصل مع مسؤول الخدمة لمراجعة صلاحيات حسابك.",
            "429" => "فرض المزود حدًا مؤقتًا على معدل الإرسال.",
            "PROVIDER_NOT_CONFIGURED" => "إعدادات مزود WhatsApp غير مكتملة.",
            "NO_ACTIVE_DEVICE_ROUTE" => "لا يوجد جهاز WhatsApp نشط ومطابق لمسار الرسالة.",
            "INVALID_REQUEST" => "بيانات طلب الإرسال غير صالحة.",
            "INVALID_RESPONSE" => "استجابة المزود غير مكتملة أو غير معروفة.",
            "SEND_FAILED" => "رفض مزود WhatsApp عملية الإرسال.",
            "BELRITRA:DUPLICATEMESSAGE" => DuplicateReason,
            "UNSUPPORTED_BY_BELRITRA_CONTRACT" => ReplacementText.UnsupportedSendMethod,
            "UNSAFE_PROVIDER_CODE" => "أرجع المزود رمز خطأ غير صالح للعرض.",
            _ => $"فشلت آخر محاولة برمز: {SafeCode(normalized)}."
        };
    }

    /// <summary>
    /// A code is shown as-is only if it has at most 64 characters, each a letter, a digit, '-',
    /// '_', '.' or ':'. Otherwise it is replaced by "UNKNOWN". For example, "HTTP_500" passes, but
    /// "BAD CODE" fails because of its space. char.IsLetterOrDigit also accepts non-Latin letters.
    /// </summary>
    private static string SafeCode(string code)
        => code.Length <= 64 && code.All(character =>
            char.IsLetterOrDigit(character) || character is '-' or '_' or '.' or ':')
               ? code : "UNKNOWN";
}
