using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Messages;

public sealed record TemplateMessageProgress(
    Guid? RequestId,
    string? PreparationStatus,
    DateTime? SubmitStartedUtc,
    DateTime? AcceptedUtc,
    DateTime? LastCheckedUtc,
    int? LastHttpStatus,
    string? SafeErrorCode);

/// <summary>
/// A local template sets LocalVersionId; a provider template sets the provider ids and Output.
/// </summary>
public sealed record MessageTemplateSnapshot(
    string Key,
    int Version,
    Guid? ProviderTemplateId,
    Guid? ProviderRevisionId,
    long? LocalVersionId,
    ProviderTemplateOutputType? Output);
