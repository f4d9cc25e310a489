namespace Cyrilia.WhatsApp.Application.Templates;

/// <summary>
/// Canonical user-facing labels for template operations. Storage keeps stable
/// operation keys so Arabic labels can evolve without rewriting saved scripts.
/// </summary>
public static class TemplateOperationCatalog
{
    /// <summary>
    /// Each entry pairs a stored operation key with its Arabic display label; the order here is the
    /// order the options are listed.
    /// </summary>
    public static IReadOnlyList<TemplateOperationOption> All { get; } =
    [
        new("DailyEntry", "الحركة اليومية"),
        new("TransferOutgoing", "إرسال حوالة"),
        new("TransferDisbursed", "استلام/صرف حوالة"),
        new("AccountBalance", "الرد الآلي - الرصيد"),
        new("Statement", "الرد الآلي - كشف الحساب"),
        new("LastOutgoingTransfer", "الرد الآلي - آخر حوالة مرسلة"),
        new("LastIncomingTransfer", "الرد الآلي - آخر حوالة مستلمة")
    ];
}
