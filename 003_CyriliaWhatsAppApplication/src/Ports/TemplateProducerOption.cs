/*
 * Holds one selectable template producer, with optional group, account and link ids.
 */
using Cyrilia.WhatsApp.Application.Messaging;
namespace Cyrilia.WhatsApp.Application.Ports;

public sealed record TemplateProducerOption(
    TemplateProducerKey Key,
    ManualTemplateDocumentKind DocumentType,
    string Name,
    long? WhatsAppGroupId=null,
    long? NotificationAccountId=null,
    long? AccountGroupLinkId=null)
{
    /// <summary>
    /// Shows Name, a dash, then the kind's label.
    /// </summary>
    public string DisplayName=>Name+" — "+ManualTemplateDataPreparer.Label(DocumentType);
}
