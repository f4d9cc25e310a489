/*
 * Immutable send outcome holding a success flag and a classification, with optional reference and
 * error details.
 */
namespace Cyrilia.WhatsApp.Provider.Abstractions;

public sealed record ProviderSendResult(
    bool Success,
    ProviderResultClass Classification,
    string? ProviderReferenceId,
    string? ErrorCode = null,
    string? ErrorText = null);
