/*
 * Defines the template failure exception and two static normalizers that map incoming code strings
 * onto fixed allowlists. Diagnostic codes outside their allowlist collapse to
 * "PROVIDER_HTTP_ERROR", and preparation states outside theirs collapse to "Unknown". Also
 * supplies the IsExternalInit type that `init` accessors need on .NET Framework.
 */
using System;

namespace Cyrilia.WhatsApp.Provider.Abstractions
{
    /// <summary>
    /// The base message is fixed, so neither the status nor the code appears in Message; callers
    /// read them from the properties.
    /// </summary>
    public sealed class ProviderTemplateException : Exception
    {
        /// <summary>
        /// httpStatusCode is nullable, so a failure with no HTTP response can still be raised.
        /// </summary>
        public ProviderTemplateException(int? httpStatusCode, string safeErrorCode)
            : base("Template provider operation failed.")
        {
            HttpStatusCode = httpStatusCode;
            SafeErrorCode = safeErrorCode;
        }

        public int? HttpStatusCode { get; }
        public string SafeErrorCode { get; }
    }

    public static class TemplateDiagnosticCodes
    {
        /// <summary>
        /// Listed codes pass through unchanged and null stays null. Any other value is replaced,
        /// for example Safe("Belritra:TemplateNotFound") returns the same string, while
        /// Safe("SomethingElse") returns "PROVIDER_HTTP_ERROR".
        /// </summary>
        public static string Safe(string code) => code switch
        {
            null => null,
            "Belritra:TemplateInvalidInput" or "Belritra:TemplateNotFound"
                or "Belritra:DuplicateMessage" or "PROVIDER_TRANSPORT_ERROR"
                or "TEMPLATE_PAYLOAD_INVALID" or "Belritra:TemplateRequestNotFound"
                or "Belritra:TemplateSessionNotReady"
                or "Belritra:TemplateIdempotencyConflict"
                or "Belritra:TemplateArtifactUnavailable"
                or "Belritra:TemplateInvalidTransition"
                or "Belritra:TemplatePreparationFailed"
                or "Belritra:TemplateInvalidContent"
                or "Belritra:TemplateReferenceUnavailable"
                or "Belritra:TemplateServiceUnavailable"
                or "Belritra:TemplateEnqueueFailed" or "Belritra:TemplateExpired"
                or "PROVIDER_TIMEOUT" or "PROVIDER_INVALID_RESPONSE"
                or "TEMPLATE_SESSION_REQUIRED" or "PROVIDER_HTTP_ERROR"
                or "PROVIDER_AUTH_REQUIRED" or "TEMPLATE_RECIPIENT_INVALID"
                or "LEASE_EXPIRED" => code,
            _ => "PROVIDER_HTTP_ERROR",
        };

        /// <summary>
        /// Same pattern for preparation states: Preparation("Prepared") returns "Prepared",
        /// Preparation("Sent") returns "Unknown", and null returns null.
        /// </summary>
        public static string Preparation(string code) => code switch
        {
            null => null,
            "PendingPreparation" or "Preparing" or "Prepared" or "Enqueued"
                or "PreparationFailed" or "EnqueueFailed" or "Expired" => code,
            _ => "Unknown",
        };
    }
}

namespace System.Runtime.CompilerServices
{
    // Polyfill so C# 9 `init` accessors compile on .NET Framework.
    internal sealed class IsExternalInit { }
}
