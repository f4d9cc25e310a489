/*
 * Wraps one group-account template summary for display, turning its operation code, document type
 * and binding details into labels and a reference string. Update swaps the summary in place and
 * raises a single change notification so that every computed label is re-read.
 */
using Cyrilia.WhatsApp.Application.Groups;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System.ComponentModel;
using System.Globalization;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Groups;

public sealed class GroupTemplateSourceItem : INotifyPropertyChanged
{
    public GroupTemplateSourceItem(GroupAccountTemplateSummary value)
    {
        Value = value;
    }

    public GroupAccountTemplateSummary Value { get; private set; }
    public event PropertyChangedEventHandler? PropertyChanged;

    internal void Update(GroupAccountTemplateSummary value)
    {
        Value = value;
        // A null property name tells WPF bindings that all properties changed, which covers every
        // computed label at once.
        PropertyChanged?.Invoke(this, new(null));
    }
    public string DocumentLabel => ManualTemplateDataPreparer.Label(Value.Source.DocumentType);
    /// <summary>
    /// Unknown operation codes are shown as the raw code.
    /// </summary>
    public string OperationLabel => Value.OperationCode switch
    {
        "DailyEntry" => ReplacementText.C2DailyEntry,
        "TransferOutgoing" => ReplacementText.C2TransferOutgoing,
        "TransferDisbursed" => ReplacementText.C2TransferDisbursed,
        _ => Value.OperationCode
    };

    public string Title => $"{OperationLabel} · {DocumentLabel}";
    /// <summary>
    /// A null Method means no binding. Otherwise the text shows whether the binding is inherited or
    /// the account's own. For Belritra it adds the template name, revision and output, each with its
    /// own fallback text.
    /// </summary>
    public string Summary => Value.Method is null
        ? ReplacementText.BindingUnconfigured
        : $"{(Value.IsInherited ? ReplacementText.BindingInherited : ReplacementText.BindingOwn)} · {(Value.Method == DocumentDeliveryMethod.BelritraTemplate ? $"{ReplacementText.GR08Belritra} · {string.Format(CultureInfo.CurrentCulture, ReplacementText.GR08SavedTemplate, Value.TemplateName ?? ReplacementText.BindingUnconfigured, Value.RevisionNumber?.ToString(CultureInfo.CurrentCulture) ?? "—", (Value.Output?.ToString() ?? "—"))}" : ReplacementText.BindingLocal)}";
    public bool IsDisabled => !Value.IsEnabled;
    /// <summary>
    /// Missing template or revision ids leave empty segments; for example, source 42 with no ids
    /// gives "42 ·  · ". Ids that are present use the hyphenated D format.
    /// </summary>
    public string Reference => $"{Value.Source.Key.Id.ToString(CultureInfo.InvariantCulture)}{" · "}{Value.TemplateId?.ToString("D")}{" · "}{Value.RevisionId?.ToString("D")}";
}
