/*
 * Wraps message data from the application layer in read-only display properties for a message
 * detail view and a message list row, replacing missing values with a dash and converting UTC
 * timestamps to local time. Both view models compute their state label and reason text on every
 * read from the wrapped object and pass the reason work to OutboundMessageLabels. That helper
 * first asks for a template-specific reason built from the template progress. Only when that
 * yields null does it fall back to a general reason built from the state, the last error code and
 * the cancel reason.
 */
using System.Collections.ObjectModel;
using Cyrilia.WhatsApp.Application.Messages;
using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// Every property reads through to the held MessageDetails on each get, and nothing raises change
/// notifications, so a binding shows new data only when a new instance is bound.
/// </summary>
public sealed class MessageDetailsViewModel
{
    private readonly MessageDetails _details;
    public MessageDetailsViewModel(MessageDetails details)
    {
        _details = details;
        // The collection is filled once here, with each attempt wrapped in a row view model. Later
        // changes to the attempt sequence inside the details object do not reach this collection.
        Attempts = new ObservableCollection<DeliveryAttemptRowViewModel>(_details.Attempts.Select(x => new DeliveryAttemptRowViewModel(x)));
    }
    public long Id => _details.Id;
    public string AccountName => _details.AccountName ?? "—";
    public string AccountNumber => _details.AccountNumber ?? "—";
    public string Recipient => _details.Recipient;
    public string Operation => _details.Operation;
    /// <summary>
    /// There are three outcomes: no attention record gives the dash, and otherwise IsReviewed picks
    /// one of two labels.
    /// </summary>
    public string AttentionLabel => _details.Attention is null ? "—" : _details.Attention.IsReviewed ? "تمت المراجعة" : "تحتاج متابعة";
    public string ReviewedBy => _details.Attention?.ReviewedBy ?? "—";
    /// <summary>
    /// DateTime.ToLocalTime treats an Unspecified kind as UTC and leaves a Local kind unchanged, so
    /// the stored values must really be UTC for this to be correct.
    /// </summary>
    public DateTime? ReviewedLocal => _details.Attention?.ReviewedUtc?.ToLocalTime();
    public string ReviewNote => _details.Attention?.Note ?? "—";
    public string ReplacementMessageId => _details.Attention?.ReplacementMessageId?.ToString() ?? "—";
    /// <summary>
    /// ManualActionRequired and ProviderCleanupRequired share one label, so only StateReason tells
    /// them apart. Any enum value not listed is shown by its name instead of failing.
    /// </summary>
    public string StateLabel => _details.State switch
    {
        OutboundMessageState.Queued => "قيد الانتظار",
        OutboundMessageState.Claimed => "محجوزة للإرسال",
        OutboundMessageState.Preparing => "قيد التجهيز",
        OutboundMessageState.Sending => "جارٍ الإرسال",
        OutboundMessageState.Sent => "تم الإرسال",
        OutboundMessageState.RetryScheduled => "إعادة محاولة",
        OutboundMessageState.Failed => "فشل",
        OutboundMessageState.ManualActionRequired => "تحتاج تدخل",
        OutboundMessageState.Cancelled => "ملغاة",
        OutboundMessageState.AwaitingProviderAcceptance => "بانتظار Belritra",
        OutboundMessageState.ProviderCleanupRequired => "تحتاج تدخل",
        _ => _details.State.ToString(),
    };
    public DateTime CreatedLocal => _details.CreatedUtc.ToLocalTime();
    public DateTime? SentLocal => _details.SentUtc?.ToLocalTime();
    /// <summary>
    /// An empty string is used here instead of the dash, unlike the single-value fields above.
    /// </summary>
    public string MessageText => _details.MessageText ?? string.Empty;
    public string SnapshotPayload => _details.SnapshotPayload ?? string.Empty;
    public string ResendOf => _details.ResendOfMessageId?.ToString() ?? "—";
    public string TemplateVersion => _details.TemplateVersionNo?.ToString() ?? "—";
    public DateTime? LastCheckedLocal => _details.TemplateProgress?.LastCheckedUtc?.ToLocalTime();
    public string ProviderRequestId => _details.TemplateProgress?.RequestId?.ToString("D") ?? "—";
    /// <summary>
    /// The error code comes from the first entry of Attempts, so the attempt that supplies it
    /// depends on the order MessageDetails lists them. An empty list passes null, and Reason then
    /// falls back to the state text.
    /// </summary>
    public string StateReason => OutboundMessageLabels.TemplateReason(_details.TemplateProgress, _details.State)
        ?? OutboundMessageLabels.Reason(_details.State, _details.Attempts.FirstOrDefault()?.ErrorCode, _details.CancelReason);
    public ObservableCollection<DeliveryAttemptRowViewModel> Attempts { get; }
}

/// <summary>
/// This list-row counterpart takes the error code straight from LastErrorCode and shows an attempt
/// count instead of attempt rows. The state and attention object are exposed raw alongside their
/// labels.
/// </summary>
public sealed class MessageRowViewModel
{
    private readonly MessageListItem _item;
    public MessageRowViewModel(MessageListItem item) => _item = item;
    public long Id => _item.Id;
    public string AccountName => _item.AccountName ?? "—";
    public string Recipient => _item.Recipient;
    public string Operation => _item.Operation;
    public OutboundMessageState State => _item.State;
    public MessageAttentionSnapshot? Attention => _item.Attention;
    public string AttentionLabel => _item.Attention is null ? "—" : _item.Attention.IsReviewed ? "تمت المراجعة" : "تحتاج متابعة";
    public string ReviewedBy => _item.Attention?.ReviewedBy ?? "—";
    public DateTime? ReviewedLocal => _item.Attention?.ReviewedUtc?.ToLocalTime();
    public string ReviewNote => _item.Attention?.Note ?? "—";
    public string ReplacementMessageId => _item.Attention?.ReplacementMessageId?.ToString() ?? "—";
    /// <summary>
    /// The same TemplateProgress null test decides which branch CanCancel takes.
    /// </summary>
    public bool IsTemplate => _item.TemplateProgress is not null;
    /// <summary>
    /// A template message can be cancelled only before its submission to Belritra has started
    /// (SubmitStartedUtc is null), and then also from Claimed or ProviderCleanupRequired. A plain
    /// message can be cancelled only while Queued, Preparing or RetryScheduled.
    /// </summary>
    public bool CanCancel => _item.TemplateProgress is not null
        ? _item.TemplateProgress.SubmitStartedUtc is null &&
            _item.State is OutboundMessageState.Queued or OutboundMessageState.Claimed
                or OutboundMessageState.RetryScheduled or OutboundMessageState.ProviderCleanupRequired
        : _item.State is OutboundMessageState.Queued
            or OutboundMessageState.Preparing or OutboundMessageState.RetryScheduled;
    /// <summary>
    /// This must be kept in step with the detail view model's switch, or the list and the detail
    /// pane will label one state differently.
    /// </summary>
    public string StateLabel => _item.State switch
    {
        OutboundMessageState.Queued => "قيد الانتظار",
        OutboundMessageState.Claimed => "محجوزة للإرسال",
        OutboundMessageState.Preparing => "قيد التجهيز",
        OutboundMessageState.Sending => "جارٍ الإرسال",
        OutboundMessageState.Sent => "تم الإرسال",
        OutboundMessageState.RetryScheduled => "إعادة محاولة",
        OutboundMessageState.Failed => "فشل",
        OutboundMessageState.ManualActionRequired => "تحتاج تدخل",
        OutboundMessageState.Cancelled => "ملغاة",
        OutboundMessageState.AwaitingProviderAcceptance => "بانتظار Belritra",
        OutboundMessageState.ProviderCleanupRequired => "تحتاج تدخل",
        _ => _item.State.ToString(),
    };
    public DateTime CreatedLocal => _item.CreatedUtc.ToLocalTime();
    public int AttemptCount => _item.AttemptCount;
    public string ResendOf => _item.ResendOfMessageId?.ToString() ?? "—";
    /// <summary>
    /// This is the same fallback chain as the detail view: the template reason wins whenever it is
    /// non-null.
    /// </summary>
    public string StateReason => OutboundMessageLabels.TemplateReason(_item.TemplateProgress, _item.State)
        ?? OutboundMessageLabels.Reason(_item.State, _item.LastErrorCode, _item.CancelReason);
}

internal static class OutboundMessageLabels
{
    /// <summary>
    /// Both the template path and the error-code path return this text, so a duplicate rejection
    /// reads the same whichever field reports it.
    /// </summary>
    private const string DuplicateReason = "رفض Belritra رسالة مكررة خلال فترة منع التكرار؛ لن تعاد المحاولة تلقائيًا.";

    /// <summary>
    /// Null means "no template-specific text" and tells the caller to use Reason. The branches are
    /// checked in order. First, a duplicate code in Failed or ProviderCleanupRequired. Next,
    /// ProviderCleanupRequired, where HTTP 401 or 403 overrides the error code. Then a missing
    /// progress object, which gives text only for AwaitingProviderAcceptance. Finally Sent, and
    /// AwaitingProviderAcceptance keyed on PreparationStatus. Example: progress with status
    /// "Preparing", state AwaitingProviderAcceptance gives the preparing text, while the same
    /// progress in state Failed with another code returns null. The duplicate comparison here is an
    /// exact, case-sensitive match.
    /// </summary>
    public static string? TemplateReason(
        TemplateMessageProgress? progress,
        OutboundMessageState state) =>
        progress?.SafeErrorCode == "Belritra:DuplicateMessage" &&
        (state == OutboundMessageState.Failed || state == OutboundMessageState.ProviderCleanupRequired)
            ? DuplicateReason
        : state == OutboundMessageState.ProviderCleanupRequired
            ? progress?.LastHttpStatus == 401
                ? "تعذر التحقق من تسجيل دخولك إلى خدمة الإرسال. سجّل الدخول مجددًا ثم حدّث حالة الطلب قبل إعادة الإرسال."
                : progress?.LastHttpStatus == 403
                    ? "لم تسمح خدمة الإرسال لحسابك بتنفيذ العملية. تواصل مع مسؤول الخدمة لمراجعة صلاحيات حسابك، ثم حدّث حالة الطلب قبل إعادة الإرسال."
                : progress?.SafeErrorCode switch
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
                    "PROVIDER_INVALID_RESPONSE" =>
                        "تعذر تفسير حالة الطلب لدى Belritra؛ راجع مرجع الطلب مع الدعم.",
                    _ => "تحتاج متابعة الطلب لدى Belritra إلى تدخل؛ لم يتأكد التسليم.",
                }
        : progress is null
            ? state == OutboundMessageState.AwaitingProviderAcceptance
                ? "بانتظار نتيجة Belritra؛ قبول الطلب لا يعني التسليم."
                : null
            : state == OutboundMessageState.Sent
                ? "أكد Belritra التسليم بنجاح."
            : state != OutboundMessageState.AwaitingProviderAcceptance
                ? null
            : progress.PreparationStatus switch
            {
                "PendingPreparation" => "قبل Belritra الطلب؛ بانتظار بدء تجهيز المستند.",
                "Preparing" => "يجهّز Belritra المستند حاليًا.",
                "Prepared" => "اكتمل تجهيز المستند لدى Belritra؛ بانتظار إدراجه للتسليم.",
                "Enqueued" => "أُدرج المستند لدى Belritra؛ بانتظار تأكيد التسليم.",
                _ => progress.AcceptedUtc.HasValue ? "قبل Belritra الطلب؛ لم يتأكد التسليم بعد." : "جارٍ التحقق من نتيجة الطلب لدى Belritra.",
            };

    /// <summary>
    /// Cancelled is checked before any error code, so a cancelled message never shows an attempt
    /// failure. A non-blank cancel reason is trimmed and appended to the fixed prefix.
    /// </summary>
    public static string Reason(OutboundMessageState state, string? lastErrorCode, string? cancelReason)
    {
        if (state == OutboundMessageState.Cancelled)
            return string.IsNullOrWhiteSpace(cancelReason)
                ? "ألغيت الرسالة بطلب مستخدم الإدارة."
                : "ألغيت الرسالة: " + cancelReason.Trim();
        var friendly = FriendlyErrorCode(lastErrorCode);
        // A mapped error code is shown only for the three failure-like states. For example, code
        // "429" on a Queued message still yields the queued text.
        if (friendly is not null && state is OutboundMessageState.RetryScheduled or OutboundMessageState.Failed or OutboundMessageState.ManualActionRequired)
            return friendly;
        // States with no entry here, such as AwaitingProviderAcceptance, ProviderCleanupRequired
        // or an unknown value, get the generic "no extra reason" text.
        return state switch
        {
            OutboundMessageState.Queued => "بانتظار موعد الإرسال.",
            OutboundMessageState.Claimed => "حجزها Worker لتجهيز الإرسال.",
            OutboundMessageState.Preparing => "يجري تجهيز النص أو المرفق للإرسال.",
            OutboundMessageState.Sending => "يجري إرسالها إلى مزود WhatsApp.",
            OutboundMessageState.Sent => "قبل مزود WhatsApp الرسالة بنجاح.",
            OutboundMessageState.RetryScheduled => "فشلت محاولة مؤقتًا وحدد النظام محاولة أخرى.",
            OutboundMessageState.Failed => "فشل الإرسال ولم تكتمل العملية.",
            OutboundMessageState.ManualActionRequired => "استنفدت محاولات الإرسال وتحتاج إلى تدخل.",
            _ => "لا يوجد سبب إضافي مسجل.",
        };
    }

    private static string? FriendlyErrorCode(string? value)
    {
        // A null or blank code returns null, which makes Reason use the state text.
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Normalizing makes matching insensitive to case and surrounding space. For example, "
        // belritra:duplicatemessage " becomes "BELRITRA:DUPLICATEMESSAGE" and maps to
        // DuplicateReason.
        var code = value.Trim().ToUpperInvariant();
        // Any unmatched code still yields text, so this method returns null only for blank input.
        // Example: "e42" becomes "E42" and is shown inside the generic failed-attempt sentence.
        return code switch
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
            "UNSUPPORTED_BY_BELRITRA_CONTRACT" => "نوع الإرسال غير مدعوم في عقد Belritra الحالي.",
            "UNSAFE_PROVIDER_CODE" => "أرجع المزود رمز خطأ غير صالح للعرض.",
            _ => $"فشلت آخر محاولة برمز: {SafeCode(code)}.",
        };
    }

    /// <summary>
    /// The code is displayed only if it is at most 64 characters of letters, digits, '-', '_', '.'
    /// or ':'. "BAD CODE" (space) or a 65-character code becomes "UNKNOWN". Because the input is
    /// already upper-cased, a passing code appears in upper case.
    /// </summary>
    private static string SafeCode(string code)
        => code.Length <= 64 && code.All(character => char.IsLetterOrDigit(character) || character is '-' or '_' or '.' or ':')
            ? code : "UNKNOWN";
}
