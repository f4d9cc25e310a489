/*
 * Wraps one item from the account-lifecycle impact preview as a display row, turning its work
 * kind, recipient, lease and review flags into Arabic labels for the source or target side.
 */
using Cyrilia.WhatsApp.Application.Accounts;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed record AccountLifecycleImpactRow(AccountImpactItem Item, bool IsTarget)
{
    public bool CancellationAllowed { get; init; } = true;
    public string AccountSide => IsTarget ? "الهدف" : "المصدر";
    public long WorkId => Item.WorkId;
    public string Kind => Item.Kind switch
    {
        AccountWorkKind.PendingMessage => "رسالة صادرة",
        AccountWorkKind.PreparedDailyEntry => "تجهيز قيد يومية",
        AccountWorkKind.Schedule => "تشغيل مجدول",
        _ => "طلب رد آلي"
    };
    public string Destination => Item.FrozenRecipient ?? Presentation.Resources.ReplacementText.DestinationNotPrepared;
    /// <summary>
    /// A request still outstanding at Belritra takes priority over lease state. Without an active
    /// lease, the review flag picks between review-needed and pending.
    /// </summary>
    public string Status => Item.ProviderOutstanding ? "متابعة الطلب الأصلي لدى Belritra" : !Item.HasActiveLease ? (Item.RequiresReview ? "يلزم مراجعة الربط" : "معلّق") : "قيد التنفيذ";
    /// <summary>
    /// Target rows are never cancellable here. Source rows are cancellable only when CanCancel is
    /// set and no review is required.
    /// </summary>
    public string Cancellation => IsTarget ? "غير مشمول بالإلغاء — حساب الهدف"
        : !CancellationAllowed ? "غير مشمول بالإلغاء — نسخ الإعدادات"
        : Item.CanCancel && !Item.RequiresReview ? "يمكن إلغاؤه عند اختيار الإلغاء"
        : "لا يُلغى هنا";
}
