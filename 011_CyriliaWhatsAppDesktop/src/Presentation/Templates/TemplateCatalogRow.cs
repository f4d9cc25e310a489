using System.ComponentModel;
using System.Globalization;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Templates;

/// <summary>One row of the binding list — a catalogued document type or override case, with its
/// saved mapping when there is one.</summary>
public sealed class TemplateCatalogRow(
    TemplateProducerOption source, StoredTemplateDeliveryBinding? saved) : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>The catalogued entry this row describes.</summary>
    public TemplateProducerOption Source { get; private set; } = source;

    /// <summary>The saved mapping, when a template is chosen.</summary>
    public StoredTemplateDeliveryBinding? Saved { get; private set; } = saved;

    /// <summary>Replaces the presented mapping after a save, so the list reflects it at once.</summary>
    internal void Update(TemplateProducerOption source, StoredTemplateDeliveryBinding? saved)
    {
        // Both values are replaced before notifying, so a refreshing grid reads a matching pair.
        Source = source;
        Saved = saved;
        // Name, Document, Scope, Method, Template, Revision, Output and IsConfigured all derive
        // from Source and Saved. A null property name refreshes every one of them at once.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    /// <summary>Notifies the grid that the mapping behind the row changed.</summary>
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The row text.</summary>
    public string Name => Source.Name;

    /// <summary>The document type addressed.</summary>
    public string Document => ManualTemplateDataPreparer.Label(Source.DocumentType);

    /// <summary>The override scope label.</summary>
    public string Scope => TemplatesText.ScopeLabel(Source.Key.Kind);

    /// <summary>The delivery method, or the unconfigured label.</summary>
    public string Method => Saved is null ? TemplatesText.Unconfigured
        : Saved.Binding.Method != default(DocumentDeliveryMethod) ? TemplatesText.Belritra : TemplatesText.Local;

    /// <summary>The template's display name, or ‹—›.</summary>
    public string Template => Saved?.Binding.Template?.DisplayName ?? "—";

    /// <summary>The pinned revision, or ‹—›.</summary>
    public string Revision => Saved?.Binding.Revision?.RevisionNumber.ToString(CultureInfo.CurrentCulture) ?? "—";

    /// <summary>The pinned output format, or ‹—›.</summary>
    public string Output => Saved?.Binding.Output?.ToString() ?? "—";

    /// <summary>A row counts as configured once a method is chosen.</summary>
    public bool IsConfigured => Saved is not null && !Saved.Binding.IsUnconfigured;
}
