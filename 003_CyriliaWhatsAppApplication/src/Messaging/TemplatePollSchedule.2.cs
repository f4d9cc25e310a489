/*
 * Helps poll a submitted template. It decides whether a submit rejection is final, computes the
 * backoff delay, and checks a poll result against the expected request and revision before
 * deferring to TemplateDeliveryPolicy.
 */
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Messaging;

public static class TemplatePollSchedule
{
    public static bool IsDefinitiveRejection(TemplateSubmitResult result) =>
        result.Kind==TemplateSubmitKind.Rejected && result.HttpStatusCode is not (408 or 425 or 429) && !(result.HttpStatusCode==409 && result.SafeErrorCode=="Belritra:TemplateSessionNotReady");
    /// <summary>
    /// The delay is 5·2^failures seconds with failures clamped to 0..4, raised to retryAfter if
    /// that is larger, and capped at 60. For example, 3 failures gives 40s, and a retryAfter of 90s
    /// gives 60s.
    /// </summary>
    public static TimeSpan Delay(int failures,TimeSpan? retryAfter) =>
        TimeSpan.FromSeconds(Math.Min(60d,Math.Max(5d*Math.Pow(2,Math.Min(4,Math.Max(0,failures))),Math.Max(0d,retryAfter?.TotalSeconds??0d))));
    public static TemplateDeliveryDisposition Classify(TemplateStatusResult result,Guid expectedId,int revision)
    {
        // Failed calls with no code, 408/425/429 or any 5xx are treated as transient and keep
        // waiting.
        if(!result.Success && (result.HttpStatusCode is null or 408 or 425 or 429 || result.HttpStatusCode>=500))return TemplateDeliveryDisposition.Waiting;
        if(!result.Success || result.RequestId!=expectedId || result.TemplateRevision!=revision)
            return TemplateDeliveryDisposition.NeedsAttention;
        return TemplateDeliveryPolicy.Classify(result);
    }
    /// <summary>
    /// Each disposition sets exactly one position, and anything other than Sent, Failed or Waiting
    /// is counted in the fifth.
    /// </summary>
    public static TemplateDispatchResult Count(TemplateDeliveryDisposition state)=>state switch{TemplateDeliveryDisposition.Sent=>new(0,0,1,0,0,0),TemplateDeliveryDisposition.Failed=>new(0,0,0,1,0,0),TemplateDeliveryDisposition.Waiting=>new(0,1,0,0,0,0),_=>new(0,0,0,0,1,0)};
}
