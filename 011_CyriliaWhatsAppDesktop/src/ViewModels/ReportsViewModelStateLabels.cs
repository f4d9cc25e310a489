/*
 * Turns each outbound message state into an Arabic label for display, using one switch expression.
 * A state with no arm of its own falls back to its enum name.
 */
namespace Cyrilia.WhatsApp.Desktop.ViewModels;

internal static class ReportsViewModelStateLabels
{
    /// <summary>
    /// Because of the fallback arm, an undefined cast value such as (OutboundMessageState)99 shows
    /// as "99" and does not throw, so every state value gets some text.
    /// </summary>
    public static string Label(Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState state) => state switch
    {
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.Pending => "قيد الانتظار",
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.Claimed => "محجوزة للمعالجة",
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.Preparing => "قيد التجهيز",
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.Sending => "جارٍ الإرسال",
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.Sent => "تم الإرسال",
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.RetryWaiting => "بانتظار إعادة المحاولة",
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.Failed => "فشلت",
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.Paused => "متوقفة وتحتاج تدخلًا",
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.Cancelled => "ملغاة",
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.WaitingForBelritra => "بانتظار Belritra",
        Cyrilia.WhatsApp.Domain.Messaging.OutboundMessageState.NeedsIntervention => "تحتاج تدخل",
        _ => state.ToString()
    };
}
