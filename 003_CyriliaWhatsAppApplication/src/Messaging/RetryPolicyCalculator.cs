/*
 * Decides a message's next state from the provider result. Acceptance completes the message, and
 * results outside the five retryable classes are dead-lettered. Retryable results are retried with
 * capped exponential backoff until MaxAttempts is reached.
 */
using Cyrilia.WhatsApp.Domain.Messaging;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Messaging;

public static class RetryPolicyCalculator
{
    public static RetryDecision Decide(
        ProviderResultClass classification,
        int attemptNo,
        DateTime nowUtc,
        RetryPolicy policy)
    {
        if (classification == ProviderResultClass.Accepted)
            return new(OutboundMessageState.Completed, null);
        if (classification is not (ProviderResultClass.Transient or ProviderResultClass.Uncertain
            or ProviderResultClass.RateLimited or ProviderResultClass.ProviderUnavailable
            or ProviderResultClass.Timeout))
            return new(OutboundMessageState.DeadLettered, null);
        // With MaxAttempts 3, a retryable failure on attempt 3 is dead-lettered instead of being
        // scheduled again.
        if (attemptNo >= policy.MaxAttempts)
            return new(OutboundMessageState.DeadLettered, null);

        // For example, an initial delay of 2 s, a factor of 2 and attempt 3 give 2·2² = 8 s,
        // unless MaxDelay is smaller; attempts 0 and 1 both use the initial delay.
        var exponent = Math.Max(0, attemptNo - 1);
        var seconds = Math.Min(
            policy.InitialDelay.TotalSeconds * Math.Pow(policy.BackoffFactor, exponent),
            policy.MaxDelay.TotalSeconds);
        return new(OutboundMessageState.Retrying, nowUtc.Add(TimeSpan.FromSeconds(seconds)));
    }
}
