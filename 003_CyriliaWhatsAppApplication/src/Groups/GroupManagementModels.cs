using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Groups;

/// <summary>
/// Describes the effective template resolution for a provider group link and
/// group-handling operation.
/// </summary>
public sealed record GroupAccountTemplateSummary(
    long AccountGroupLinkId,
    TemplateProducerOption Source,
    string OperationCode,
    bool IsEnabled,
    DocumentDeliveryMethod? Method,
    bool IsInherited,
    string? TemplateName,
    int? RevisionNumber,
    ProviderTemplateOutputType? Output,
    Guid? TemplateId,
    Guid? RevisionId);

/// <summary>Auto-reply membership for one WhatsApp group.</summary>
public sealed record GroupAutoReplyMemberItem(
    long GroupAutoReplyMemberId,
    long WhatsAppGroupId,
    string OriginalPhone,
    string NormalizedPhone,
    bool IsEnabled,
    DateTime UpdatedUtc,
    byte[] RowVersion);

/// <summary>Aggregates one group with its auto-reply member list.</summary>
public sealed record WhatsAppGroupDetails(
    WhatsAppGroupManagementItem Group,
    IReadOnlyList<GroupAutoReplyMemberItem> Members);
