/*
 * Labels an operation choice with an Arabic name for known codes (otherwise the raw code), plus a
 * suffix where deletion overrides the enabled/disabled state.
 */
using Cyrilia.WhatsApp.Application.Accounts;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed record AccountLifecycleOperationOption(AccountOperationItem Operation, bool IsDeleted)
{
    public string DisplayName => (Operation.OperationCode switch
    {
        "DailyEntry" => "قيد اليومية",
        "TransferOutgoing" => "إرسال حوالة",
        "TransferDisbursed" => "صرف حوالة",
        _ => Operation.OperationCode
    }) + (IsDeleted ? " — محذوفة" : Operation.IsEnabled ? " — مفعلة" : " — معطلة");
}
