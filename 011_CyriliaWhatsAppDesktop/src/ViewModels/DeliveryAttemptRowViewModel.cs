/*
 * Adapts one delivery attempt record for display as a row: it converts UTC times to local time,
 * maps the provider result class to an Arabic label, and replaces missing text with placeholders.
 */
using System;
using Cyrilia.WhatsApp.Application.Messages;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class DeliveryAttemptRowViewModel
{
    private readonly DeliveryAttemptItem _item;
    public DeliveryAttemptRowViewModel(DeliveryAttemptItem item) => _item = item;
    public int AttemptNo => _item.AttemptNo;
    public DateTime StartedLocal => _item.StartedUtc.ToLocalTime();
    public DateTime? CompletedLocal => _item.CompletedUtc?.ToLocalTime();
    /// <summary>
    /// A null result class means the attempt has no result yet; an enum value not listed here is
    /// shown by its name.
    /// </summary>
    public string ResultLabel => _item.ResultClass switch
    {
        ProviderResultClass.Accepted => "نجاح",
        ProviderResultClass.TransientFailure => "فشل مؤقت",
        ProviderResultClass.PermanentFailure => "فشل دائم",
        ProviderResultClass.RecipientUnreachable => "المستلم غير متاح",
        ProviderResultClass.Unauthorized => "غير مصرح",
        ProviderResultClass.DeviceOffline => "الجهاز غير متصل",
        ProviderResultClass.RateLimited => ReplacementText.RateLimited,
        ProviderResultClass.UnknownFailure => "فشل غير مصنف",
        null => "قيد التنفيذ",
        _ => _item.ResultClass.ToString() ?? "—"
    };
    /// <summary>
    /// Missing reference and error code show a dash, while missing error text becomes empty.
    /// </summary>
    public string ProviderReferenceId => _item.ProviderReferenceId ?? "—";
    public string ErrorCode => _item.ErrorCode ?? "—";
    public string ErrorText => _item.ErrorText ?? string.Empty;
    public int? DurationMs => _item.DurationMs;
}
