/*
 * Maps a provider result class and attempt number to the next outbound message state and, for
 * retryable failures, the time of the next attempt. The delay grows from InitialDelay by
 * BackoffFactor per attempt and is capped at MaxDelay.
 */
using Cyrilia.WhatsApp.Domain.Messaging;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Messaging;

public sealed record RetryPolicy(int MaxAttempts, TimeSpan InitialDelay, double BackoffFactor, TimeSpan MaxDelay)
{
    /// <summary>
    /// With these values attempts 1 to 4 wait 30 s, 120 s, 480 s and 1800 s (1920 s capped);
    /// attempt 5 reaches MaxAttempts and dead-letters.
    /// </summary>
    public static RetryPolicy Default => new(5, TimeSpan.FromSeconds(30), 4, TimeSpan.FromMinutes(30));
}

public static class RetryPolicyCalculator
{
    public static RetryDecision Decide(ProviderResultClass classification, int attemptNo, DateTime nowUtc, RetryPolicy policy)
    {
        if (classification == ProviderResultClass.Success) return new(OutboundMessageState.Sent, null);
        // Only these four classes are retried. Every other non-success outcome fails permanently.
        if (classification is not (ProviderResultClass.TransientFailure or ProviderResultClass.RateLimited or ProviderResultClass.Unauthorized or ProviderResultClass.DeviceOffline))
            return new(OutboundMessageState.Failed, null);
        // Checked before the delay, so a retryable class at or past MaxAttempts dead-letters
        // instead of scheduling.
        if (attemptNo >= policy.MaxAttempts) return new(OutboundMessageState.DeadLetter, null);
        // Attempt numbers of 0 or below are treated like attempt 1, so the first delay is exactly
        // InitialDelay.
        var exponent = Math.Max(0, attemptNo - 1);
        var delay = TimeSpan.FromSeconds(Math.Min(policy.InitialDelay.TotalSeconds * Math.Pow(policy.BackoffFactor, exponent), policy.MaxDelay.TotalSeconds));
        return new(OutboundMessageState.RetryScheduled, nowUtc.Add(delay));
    }
}

public sealed record RetryDecision(OutboundMessageState NextState, DateTime? NextAvailableUtc);
