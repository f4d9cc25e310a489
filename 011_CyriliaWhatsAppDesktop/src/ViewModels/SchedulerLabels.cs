/*
 * Maps scheduling enums and outbound message states to Arabic display text for the UI. Describe
 * accepts object so that one call can label values of five scheduling enums: ScheduledTaskKind,
 * ScheduleRecurrenceKind, ScheduledTargetKind, ScheduledDestinationKind and ScheduleMisfirePolicy.
 * ReportsViewModelStateLabels.Label does the same for OutboundMessageState, and
 * MessageReportMessageRow uses it for its StateLabel. Both switches fall back to the value's own
 * ToString for anything they do not list, so a new enum member shows its name rather than failing.
 */
namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>للواجهة فقط: العرض عربي.</summary>
public static class SchedulerLabels
{
    /// <summary>
    /// Each arm is a constant pattern of a specific enum type. When the input is a boxed object,
    /// that pattern matches only a value of that exact enum type with that member. Two enums that
    /// happen to share the same underlying number therefore never collide, and the order of arms
    /// across enums does not matter. A plain int, or a member of any enum not listed here, matches
    /// no arm and reaches the fallback.
    /// </summary>
    public static string Describe(object value) => value switch
    {
        Cyrilia.WhatsApp.Application.Scheduling.ScheduledTaskKind.BalanceConfirmation => "مصادقة رصيد",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduledTaskKind.PaymentRequest => "طلب سداد",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduledTaskKind.DetailedEndOfDayStatement => "كشف تفصيلي نهاية اليوم",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduledTaskKind.DailyDocumentsPdf => "مستندات اليوم PDF",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduledTaskKind.DetailedStatement => "كشف حساب تفصيلي",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduledTaskKind.DetailedMovedAccounts => "تفصيلي للحسابات المتحركة",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduledTaskKind.SummaryMovedAccounts => "ملخص الحسابات المتحركة",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduledTaskKind.SummaryStatement => "كشف حساب ملخص",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduledTaskKind.OutgoingTransferCountForAgents => "عدد الحوالات الصادرة للوكلاء",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduledTaskKind.ExchangeRates => "أسعار الصرف",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduleRecurrenceKind.Daily => "كل يوم",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduleRecurrenceKind.Saturday => "كل سبت",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduleRecurrenceKind.Sunday => "كل أحد",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduleRecurrenceKind.Monday => "كل اثنين",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduleRecurrenceKind.Tuesday => "كل ثلاثاء",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduleRecurrenceKind.Wednesday => "كل أربعاء",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduleRecurrenceKind.Thursday => "كل خميس",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduleRecurrenceKind.Friday => "كل جمعة",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduleRecurrenceKind.MonthStart => "بداية الشهر",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduleRecurrenceKind.MonthEnd => "نهاية الشهر",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduledTargetKind.AllAccounts => "جميع الحسابات",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduledTargetKind.Account => "حساب محدد",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduledTargetKind.AccountCollection => "مجموعة حسابات",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduledTargetKind.PhoneNumber => "رقم هاتف",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduledDestinationKind.PrivateOnly => "خاص فقط",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduledDestinationKind.GroupOnly => "مجموعة واتساب فقط",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduledDestinationKind.PrivateAndGroup => "خاص ومجموعة واتساب",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduleMisfirePolicy.Skip => "تجاوز الموعد الفائت",
        Cyrilia.WhatsApp.Application.Scheduling.ScheduleMisfirePolicy.RunImmediatelyWithinWindow => "تنفيذ خلال المهلة المسموحة",
        _ => value?.ToString() ?? ""
    };
}

/// <summary>وسم حالة السجل بالعربية.</summary>
internal static class ReportsViewModelStateLabels
{
    /// <summary>
    /// This switch takes the typed enum, so no cross-type matching applies, and each arm is a plain
    /// member comparison. Values outside the listed members, including numeric casts with no named
    /// member, reach the fallback and show the enum's ToString output. That output is a member name
    /// or a number, not Arabic text.
    /// </summary>
    public static string Label(Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState state) => state switch
    {
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.Pending => "قيد الانتظار",
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.Claimed => "محجوزة للمعالجة",
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.Preparing => "قيد التجهيز",
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.Sending => "جارٍ الإرسال",
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.Sent => "تم الإرسال",
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.RetryScheduled => "بانتظار إعادة المحاولة",
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.Failed => "فشلت",
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.DeadLetter => "متوقفة وتحتاج تدخلًا",
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.Cancelled => "ملغاة",
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.AwaitingProvider => "بانتظار Belritra",
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.NeedsAttention => "تحتاج تدخل",
        _ => state.ToString()
    };
}
