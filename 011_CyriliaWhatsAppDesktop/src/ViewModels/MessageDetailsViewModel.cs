/*
 * Turns one stored message record into display values for a details view. Each property reads the
 * wrapped MessageDetails and falls back to a dash or a fixed text when a value is missing, and UTC
 * times are shown through ToLocalTime. Delivery attempts are wrapped as row view models once, at
 * construction. MessageIdentityLabels builds the session and template identity texts from the
 * snapshots frozen with the message, and the details view model uses them for its labels.
 */
using Cyrilia.WhatsApp.Application.Messages;
using Cyrilia.WhatsApp.Domain.Messaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class MessageDetailsViewModel
{
    private readonly MessageDetails _details;

    public MessageDetailsViewModel(MessageDetails details)
    {
        _details = details;
        // Attempts are copied into rows once, in source order, so later changes to the source list
        // do not appear here.
        Attempts = new ObservableCollection<DeliveryAttemptRowViewModel>(
            details.Attempts.Select(x => new DeliveryAttemptRowViewModel(x)));
    }

    public long Id => _details.Id;
    public MessageTemplateSnapshot? TemplateSnapshot => _details.TemplateSnapshot;
    /// <summary>UUID reference emitted by Belritra after an accepted template request.</summary>
    public Guid? ProviderRequestGuid => _details.TemplateProgress?.RequestId is { } id && id != Guid.Empty ? id : null;
    public string SessionLabel => MessageIdentityLabels.Session(_details.SessionSnapshot);
    public string FrozenTemplateLabel => MessageIdentityLabels.Template(_details.TemplateSnapshot);
    public string FrozenTemplateReference => MessageIdentityLabels.TemplateReference(_details.TemplateSnapshot);
    /// <summary>
    /// A message counts as a template message whenever it has template progress, whatever its
    /// state.
    /// </summary>
    public bool IsTemplate => _details.TemplateProgress is not null;
    public DateTime? SubmitStartedLocal => _details.TemplateProgress?.SubmitStartedUtc?.ToLocalTime();
    public DateTime? AcceptedLocal => _details.TemplateProgress?.AcceptedUtc?.ToLocalTime();
    public string PreparationStatus => _details.TemplateProgress?.PreparationStatus ?? "—";
    public string AccountName => _details.AccountName ?? "اسم الحساب الأصلي غير متاح";
    public string AccountNumber => _details.AccountNumber ?? "—";
    public string CurrentAccountSummary => "الحساب الحالي: " + (_details.CurrentAccountName ?? "غير متاح") + " — " + (_details.CurrentAccountNumber ?? "—");
    public string Recipient => _details.Recipient;
    public string Operation => _details.Operation;
    /// <summary>
    /// With no attention record this shows a dash; otherwise the label depends only on IsReviewed.
    /// </summary>
    public string AttentionLabel => _details.Attention is null
        ? "—" : _details.Attention.IsReviewed ? "تمت المراجعة" : "تحتاج متابعة";
    public string ReviewedBy => _details.Attention?.ReviewedBy ?? "—";
    public DateTime? ReviewedLocal => _details.Attention?.ReviewedUtc?.ToLocalTime();
    public string ReviewNote => _details.Attention?.Note ?? "—";
    public string ReplacementMessageId => _details.Attention?.ReplacementMessageId?.ToString() ?? "—";
    /// <summary>
    /// DeadLetter and NeedsAttention share one label, and a state with no case of its own shows its
    /// enum name.
    /// </summary>
    public string StateLabel => _details.State switch
    {
        OutboundMessageState.Pending => "قيد الانتظار",
        OutboundMessageState.Claimed => "محجوزة للإرسال",
        OutboundMessageState.Preparing => "قيد التجهيز",
        OutboundMessageState.Sending => "جارٍ الإرسال",
        OutboundMessageState.Sent => "تم الإرسال",
        OutboundMessageState.RetryScheduled => "إعادة محاولة",
        OutboundMessageState.Failed => "فشل",
        OutboundMessageState.DeadLetter => "تحتاج تدخل",
        OutboundMessageState.Cancelled => "ملغاة",
        OutboundMessageState.AwaitingProvider => "بانتظار Belritra",
        OutboundMessageState.NeedsAttention => "تحتاج تدخل",
        _ => _details.State.ToString()
    };
    public DateTime CreatedLocal => _details.CreatedUtc.ToLocalTime();
    public DateTime? SentLocal => _details.SentUtc?.ToLocalTime();
    public string MessageText => _details.MessageText ?? string.Empty;
    public string SnapshotPayload => _details.SnapshotPayload ?? string.Empty;
    public string ResendOf => _details.ResendOfMessageId?.ToString() ?? "—";
    public string TemplateVersion => _details.TemplateVersionNo?.ToString() ?? "—";
    public DateTime? LastCheckedLocal => _details.TemplateProgress?.LastCheckedUtc?.ToLocalTime();
    /// <summary>
    /// Formats the request id in hyphenated D form, or shows a dash when there is none.
    /// </summary>
    public string ProviderRequestId => _details.TemplateProgress?.RequestId?.ToString("D") ?? "—";
    /// <summary>
    /// A template-specific reason wins when the helper returns one. Otherwise the general reason
    /// uses the error code of the first attempt in source order, which is not necessarily the
    /// latest by time.
    /// </summary>
    public string StateReason => OutboundMessageLabels.TemplateReason(_details.TemplateProgress, _details.State)
        ?? OutboundMessageLabels.Reason(_details.State, _details.Attempts.FirstOrDefault()?.ErrorCode, _details.CancelReason);
    public ObservableCollection<DeliveryAttemptRowViewModel> Attempts { get; }
    /// <summary>
    /// Sorted for display by start time, with the attempt number breaking ties; Attempts itself
    /// keeps its original order.
    /// </summary>
    public IEnumerable<DeliveryAttemptRowViewModel> ChronologicalAttempts => Attempts
        .OrderBy(attempt => attempt.StartedLocal)
        .ThenBy(attempt => attempt.AttemptNo);
}

internal static class MessageIdentityLabels
{
    /// <summary>
    /// Prefers the provider session id, then a local device label with its number, then nothing. A
    /// non-blank sender address is appended on its own line, or stands alone when nothing came
    /// before it. A null snapshot gives the unknown-session text.
    /// </summary>
    internal static string Session(MessageSessionSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return Cyrilia.WhatsApp.Desktop.Presentation.Resources.ReplacementText.UnknownFrozenSession;
        }

        var value = snapshot.ProviderSessionId?.ToString("D")
            ?? (snapshot.ResolvedDeviceId is { } device
            ? $"{Cyrilia.WhatsApp.Desktop.Presentation.Resources.ReplacementText.LocalDevice} #{device.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
            : string.Empty);
        if (!string.IsNullOrWhiteSpace(snapshot.SenderAddress))
        {
            value += (value.Length == 0 ? string.Empty : "\n") + snapshot.SenderAddress;
        }
        return value;
    }

    /// <summary>
    /// Key and version, with a local: prefix when the template has a local version id. For example,
    /// key welcome with version 3 gives welcome v3, or local:welcome v3.
    /// </summary>
    internal static string Template(MessageTemplateSnapshot? snapshot) =>
        snapshot is null
            ? Cyrilia.WhatsApp.Desktop.Presentation.Resources.ReplacementText.UnknownFrozenTemplate
            : (snapshot.LocalVersionId is not null ? "local:" : string.Empty) + snapshot.Key
            + " v" + snapshot.Version.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A local version id gives a single line. Otherwise there are three lines: provider template
    /// id, revision id and output, with any missing id left blank.
    /// </summary>
    internal static string TemplateReference(MessageTemplateSnapshot? snapshot) =>
        snapshot is null
            ? Cyrilia.WhatsApp.Desktop.Presentation.Resources.ReplacementText.UnknownFrozenTemplate
            : snapshot.LocalVersionId is { } versionId
            ? $"MessageTemplateVersionId: {versionId.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
            : $"TemplateId: {snapshot.ProviderTemplateId?.ToString("D")}\nRevisionId: {snapshot.ProviderRevisionId?.ToString("D")}\n{snapshot.Output.ToString()}";
}
