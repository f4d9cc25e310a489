/*
 * Supports polling of template submissions and deliveries by deciding whether a rejection is
 * final, computing a capped backoff delay, mapping a status result to a disposition, and turning a
 * disposition into a single-count tally. HTTP 408, 425 and 429 are treated as transient in both
 * paths.
 */
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Messaging;

public static class TemplatePollSchedule
{
    /// <summary>
    /// A 409 carrying the session-not-ready error code is also treated as retryable rather than
    /// final.
    /// </summary>
    public static bool IsDefinitiveRejection(TemplateSubmitResult result) =>
        result.Kind == TemplateSubmitKind.Rejected &&
        result.HttpStatusCode is not (408 or 425 or 429) &&
        !(result.HttpStatusCode == 409 && result.SafeErrorCode == "Belritra:TemplateSessionNotReady");

    /// <summary>
    /// The base is 5·2^failures seconds, with failures clamped to 0..4; it is raised to retryAfter
    /// if that is larger, then capped at 60. Failures 2 gives 20s, 4 or more gives 80 capped to 60,
    /// and failures 1 with retryAfter 30s gives 30s.
    /// </summary>
    public static TimeSpan Delay(int failures, TimeSpan? retryAfter)
    {
        var exponential = TimeSpan.FromSeconds(Math.Min(60, Math.Max(5d * Math.Pow(2, Math.Min(4, Math.Max(0, failures))),
            Math.Max(0, retryAfter?.TotalSeconds ?? 0))));
        return exponential;
    }

    public static TemplateDeliveryDisposition Classify(TemplateStatusResult result, Guid expectedId, int revision)
    {
        // No status code or any 5xx also means keep waiting. This check runs before the identity
        // check below.
        if (!result.Success && (result.HttpStatusCode is null or 408 or 425 or 429 || result.HttpStatusCode >= 500))
            return TemplateDeliveryDisposition.Waiting;
        return result.RequestId != expectedId || result.TemplateRevision != revision
            ? TemplateDeliveryDisposition.NeedsAttention
            : TemplateDeliveryPolicy.Classify(result);
    }

    /// <summary>
    /// Each disposition fills exactly one slot. Any value not listed, including NeedsAttention,
    /// goes to the fifth.
    /// </summary>
    public static TemplateDispatchResult Count(TemplateDeliveryDisposition state) => state switch
    {
        TemplateDeliveryDisposition.Sent => new(0, 0, 1, 0, 0, 0),
        TemplateDeliveryDisposition.Failed => new(0, 0, 0, 1, 0, 0),
        TemplateDeliveryDisposition.Waiting => new(0, 1, 0, 0, 0, 0),
        _ => new(0, 0, 0, 0, 1, 0)
    };
}
