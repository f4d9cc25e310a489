/*
 * Maps a lifecycle result code to an Arabic explanation for the user. The class holds no state, so
 * any code can be passed at any time.
 */
namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public static class AccountLifecycleMessages
{
    /// <summary>
    /// Codes are matched as exact strings. A null code gives an empty string so no message shows.
    /// </summary>
    public static string Explain(string? code) => code switch
    {
        null => string.Empty,
        "PREVIEW_STALE" => "تغيرت البيانات بعد المعاينة. أغلق النافذة وحدّث الحساب ثم أعد المعاينة.",
        "ACCOUNT_CHANGE_BUSY" => "يجري تنفيذ عمل مرتبط بالحساب. انتظر انتهاءه ثم أعد المعاينة.",
        "TARGET_OPERATION_EXISTS" => "العملية موجودة لدى الحساب الهدف. اختر حسابًا آخر أو راجع إعداد العملية الموجودة.",
        "SOURCE_REVIEW_REQUIRED" => "يلزم تحديث بيانات الحساب من المالي أو إعادة ربطه قبل التفعيل.",
        "DOCUMENT_DEPENDENCIES_REQUIRE_REVIEW" => "راجع اختيار المستندات من المصدر الحالي قبل تفعيل العملية.",
        "TEMPLATE_DEPENDENCIES_REQUIRE_REVIEW" => "راجع قالب الإرسال ونمط المحتوى قبل التفعيل.",
        "OPERATION_DESTINATION_REQUIRES_REVIEW" => "أكمل الهواتف أو روابط المجموعات المناسبة قبل التفعيل.",
        "PROVIDER_REQUESTS_RETAINED" => "طلبات Belritra التي بدأ إرسالها: متابعة الطلب الأصلي؛ لا تُلغى هنا.",
        "OPERATION_REQUIRES_EXPLICIT_ACTIVATION" => "العملية المستعادة أو المنسوخة أو المنقولة ستبقى معطلة حتى تفعيلها صراحةً.",
        "IMPACT_REQUIRES_REVIEW" => "يوجد عمل قديم لا تتوفر له معلومات ربط كافية. راجع التنبيهات قبل تغيير الربط.",
        "TARGET_IS_SOURCE" => "اختر حسابًا هدفًا مختلفًا عن حساب المصدر.",
        "ACCOUNT_DELETED" => "الحساب محذوف. استعده أولًا ثم راجع بياناته.",
        "OPERATION_DELETED" => "العملية محذوفة. اختر استعادة العملية.",
        "ACTIVATION_CHOICE_REQUIRED" => "اختر إبقاء حالات التفعيل أو تعطيلها قبل المعاينة.",
        "PENDING_CHOICE_REQUIRED" => "اختر كيفية التعامل مع الرسائل المعلقة قبل المعاينة.",
        "SOURCE_UNAVAILABLE" => "الاتصال بالمالي غير متاح. راجع الاتصال ثم أعد المحاولة.",
        "SELECTION_REQUIRED" => "اختر الحساب أو العملية المطلوبة أولًا.",
        "PERMISSION_DENIED" => "لا تملك صلاحية تنفيذ هذا الإجراء الآن. راجع صلاحيات المستخدم.",
        _ => "تعذر اعتماد التغيير. حدّث البيانات وراجع الربط والتخصيصات ثم أعد المحاولة."
    };
}
