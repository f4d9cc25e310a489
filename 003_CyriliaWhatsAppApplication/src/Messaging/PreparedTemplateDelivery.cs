/*
 * Immutable record describing a template revision, its output type, and its variables and schema
 * JSON strings.
 */
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Messaging;

public sealed record PreparedTemplateDelivery(
    Guid TemplateId,
    Guid RevisionId,
    int RevisionNumber,
    string TemplateName,
    ProviderTemplateOutputType Output,
    string VariablesJson,
    string SchemaJson,
    string BindingVersion)
{
    /// <summary>
    /// Fixed text replaces the generated ToString, which would otherwise print the variables and
    /// schema JSON.
    /// </summary>
    public override string ToString() => "PreparedTemplateDelivery [content redacted]";
}
