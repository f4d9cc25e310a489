using System;
using System.Collections.Generic;

namespace Cyrilia.WhatsApp.Provider.Abstractions;

/// <summary>Provider-domain contact projection.</summary>
public sealed record ProviderContact(
    string Id,
    string Name,
    bool IsGroup,
    string? PushName,
    string? ShortName);

/// <summary>
/// Provider-domain frozen template send request. Content fields must never be logged.
/// </summary>
public sealed record FrozenTemplateSendRequest(
    string SessionId,
    string ChatId,
    string TemplateName,
    int TemplateRevision,
    ProviderTemplateOutputType Output,
    string VariablesJson,
    string IdempotencyKey,
    string? ReplyTo = null)
{
    /// <summary>Rendered/sent text or template content is intentionally redacted.</summary>
    public override string ToString() => "FrozenTemplateSendRequest [content redacted]";
}

/// <summary>Provider-domain template metadata row for provider-side template listing.</summary>
public sealed record ProviderTemplateItem(
    Guid Id,
    string Name,
    string DisplayName,
    bool IsActive,
    Guid? PublishedRevisionId);

/// <summary>Paginated provider-domain template metadata.</summary>
public sealed record ProviderTemplatePage(
    long TotalCount,
    IReadOnlyList<ProviderTemplateItem> Items);

/// <summary>Provider-domain template revision.</summary>
public sealed record ProviderTemplateRevision(
    Guid Id,
    int RevisionNumber,
    bool IsPublished,
    string VariablesSchemaJson,
    string ContentManifestJson);
