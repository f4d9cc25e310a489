/*
 * Defines the fixed catalog of template operation codes with their Arabic display names. It also
 * defines the result shape returned by template changes and the command for switching a template
 * assignment. The command carries a RowVersion, and the result carries a NewRowVersion and a
 * ConcurrencyConflict flag.
 */
namespace Cyrilia.WhatsApp.Application.Templates;

public sealed record TemplateOperationOption(string Code, string DisplayName);

public static class TemplateOperationCatalog
{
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

public sealed record TemplateMutationResult(
    bool Succeeded,
    bool ConcurrencyConflict,
    long? EntityId,
    byte[]? NewRowVersion,
    string? ErrorCode)
{
    /// <summary>
    /// Not succeeded, flagged as a conflict, with no entity id or row version and the code
    /// CONCURRENCY_CONFLICT.
    /// </summary>
    public static TemplateMutationResult Conflict() =>
        new(false, true, null, null, "CONCURRENCY_CONFLICT");
}

public sealed record SwitchTemplateAssignmentCommand(
    long TemplateAssignmentId,
    long MessageTemplateVersionId,
    bool IsEnabled,
    int Priority,
    byte[] RowVersion);
