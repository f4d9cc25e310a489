/*
 * Wraps one DeliveryAttemptItem for display, leaving its data unchanged while converting UTC times
 * to local time, mapping the result class to an Arabic label, and replacing a missing reference or
 * error code with a dash and missing error text with an empty string.
 */
using System;
using Cyrilia.WhatsApp.Application.Messages;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>UI mapping for provider evidence rows.</summary>
public sealed class DeliveryAttemptRowViewModel
{
    private readonly DeliveryAttemptItem _item;

    public DeliveryAttemptRowViewModel(DeliveryAttemptItem item) => _item = item;

    public int AttemptNo => _item.AttemptNo;
    public DateTime StartedLocal => _item.StartedUtc.ToLocalTime();
    /// <summary>
    /// A null completion time stays null and is not turned into a local time.
    /// </summary>
    public DateTime? CompletedLocal => _item.CompletedUtc?.ToLocalTime();

    /// <summary>
    /// A null result class means the attempt has not finished and is labelled as in progress; enum
    /// values not listed fall back to their ToString name.
    /// </summary>
    public string ResultLabel => _item.ResultClass switch
    {
        ProviderResultClass.Success => "نجاح",
        ProviderResultClass.TransientFailure => "فشل مؤقت",
        ProviderResultClass.PermanentFailure => "فشل دائم",
        ProviderResultClass.RecipientUnreachable => "المستلم غير متاح",
        ProviderResultClass.Unauthorized => "غير مصرح",
        ProviderResultClass.DeviceOffline => "الجهاز غير متصل",
        ProviderResultClass.RateLimited => "تقييد معدل",
        ProviderResultClass.UnclassifiedFailure => "فشل غير مصنف",
        null => "قيد التنفيذ",
        _ => _item.ResultClass.ToString() ?? "—",
    };

    public string ProviderReferenceId => _item.ProviderReferenceId ?? "—";
    public string ErrorCode => _item.ErrorCode ?? "—";
    public string ErrorText => _item.ErrorText ?? string.Empty;
    public int? DurationMs => _item.DurationMs;
}
