/*
 * Defines the contract for listing, reading, submitting and polling provider templates, with its
 * result records and code filters. A submit result can carry the same status record that
 * GetStatusAsync returns. TemplateDiagnosticCodes reduces free-form codes to fixed allowlists.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Provider.Abstractions;

public interface IProviderTemplateClient
{
    Task<ProviderTemplatePage> ListAsync(int skip, int max, CancellationToken ct);
    Task<ProviderTemplateRevision> GetRevisionAsync(Guid templateId, Guid revisionId, CancellationToken ct);
    Task<TemplateSubmitResult> SubmitAsync(FrozenTemplateSendRequest request, CancellationToken ct);
    Task<TemplateStatusResult> GetStatusAsync(Guid requestId, CancellationToken ct);
}

public sealed record TemplateStatusResult(
    bool Success,
    Guid RequestId,
    string PreparationStatus,
    int? DeliveryStatus,
    Guid? OutgoingMessageId,
    int TemplateRevision,
    int? HttpStatusCode,
    string? SafeErrorCode,
    TimeSpan? RetryAfter = null);

public enum TemplateSubmitKind
{
    Accepted,
    Rejected,
    UnknownOutcome,
}

public enum ProviderTemplateOutputType
{
    Text = 1,
    Image = 2,
    Pdf = 3,
}

/// <summary>
/// Status is nullable, so a submit result may lack a status snapshot, and RetryAfter is null unless
/// a delay is given.
/// </summary>
public sealed record TemplateSubmitResult(
    TemplateSubmitKind Kind,
    TemplateStatusResult? Status,
    int? HttpStatusCode,
    string? SafeErrorCode,
    TimeSpan? RetryAfter = null);

/// <summary>
/// The exception message is fixed, so the HTTP status and error code are carried only by the two
/// properties.
/// </summary>
public sealed class ProviderTemplateException(int? httpStatusCode, string safeErrorCode) : Exception("Template provider operation failed.")
{
    public int? HttpStatusCode { get; } = httpStatusCode;
    public string SafeErrorCode { get; } = safeErrorCode;
}

public static class TemplateDiagnosticCodes
{
    /// <summary>
    /// Null and the seven listed states pass through unchanged, and any other string becomes
    /// "Unknown". Matching is case-sensitive, so "Prepared" stays "Prepared" but "prepared" becomes
    /// "Unknown".
    /// </summary>
    public static string? Preparation(string? code) => code is null or "PendingPreparation" or "Preparing" or "Prepared" or "EnqueueFailed" or "Enqueued" or "PreparationFailed" or "Expired" ? code : "Unknown";

    /// <summary>
    /// A null code or an exact allowlist match is returned as is, and anything else becomes
    /// "PROVIDER_HTTP_ERROR", so "TEMPLATE_PAYLOAD_INVALID" is kept but "TEMPLATE_OTHER" is not.
    /// </summary>
    public static string? Safe(string? code) => code is null or "PROVIDER_AUTH_REQUIRED" or "PROVIDER_TIMEOUT" or "PROVIDER_TRANSPORT_ERROR" or "PROVIDER_HTTP_ERROR" or "PROVIDER_INVALID_RESPONSE" or "TEMPLATE_PAYLOAD_INVALID" or "TEMPLATE_RECIPIENT_INVALID" or "TEMPLATE_SESSION_REQUIRED" or "Belritra:DuplicateMessage" or "Belritra:TemplateArtifactUnavailable" or "Belritra:TemplateExpired" or "Belritra:TemplateIdempotencyConflict" or "Belritra:TemplateInvalidContent" or "Belritra:TemplateInvalidInput" or "Belritra:TemplateInvalidTransition" or "Belritra:TemplateNotFound" or "Belritra:TemplatePreparationFailed" or "Belritra:TemplateReferenceUnavailable" or "Belritra:TemplateRequestNotFound" or "Belritra:TemplateServiceUnavailable" or "Belritra:TemplateSessionNotReady" or "Belritra:TemplateEnqueueFailed" or "LEASE_EXPIRED" ? code : "PROVIDER_HTTP_ERROR";
}
