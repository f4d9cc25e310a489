/*
 * Carries a provider template and revision with their formats, documents and inputs, and joins the
 * lists into slash-separated labels for display.
 */
using System.Collections.Generic;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Templates;

public sealed record PublishedTemplateInfo(
    ProviderTemplateItem Template,
    ProviderTemplateRevision Revision,
    IReadOnlyList<string> Formats,
    IReadOnlyList<string> Documents,
    IReadOnlyList<TemplateInputInfo> Inputs)
{
    public string FormatsLabel => string.Join(" / ", Formats);
    /// <summary>
    /// An empty documents list shows the unsupported text rather than a blank label.
    /// </summary>
    public string DocumentsLabel => Documents.Count == 0
        ? TemplatesText.Unsupported
        : string.Join(" / ", Documents);
}
