/*
 * Fixed logging EventIds for the outbound send flow. Each one is named after its own field through
 * nameof, so the name and number in log output stay matched.
 */
using Microsoft.Extensions.Logging;

namespace Cyrilia.WhatsApp.Application.Messaging;

/// <summary>
/// Numbers 4100 to 4106 hold events named for the dispatcher, provider and batch. Numbers 4110 to
/// 4121 hold events named for one message's selection, attempt, route, provider call and lease.
/// Each static readonly field is a single shared instance.
/// </summary>
public static class OutboundSendLogEvents
{
    public static readonly EventId DispatcherStarted =
        new(4100, nameof(DispatcherStarted));

    public static readonly EventId DispatcherStopped =
        new(4101, nameof(DispatcherStopped));

    public static readonly EventId ProviderUnavailable =
        new(4102, nameof(ProviderUnavailable));

    public static readonly EventId ProviderReady =
        new(4103, nameof(ProviderReady));

    public static readonly EventId ExpiredLeasesRecovered =
        new(4104, nameof(ExpiredLeasesRecovered));

    public static readonly EventId BatchCompleted =
        new(4105, nameof(BatchCompleted));

    public static readonly EventId DispatchCycleFailed =
        new(4106, nameof(DispatchCycleFailed));

    /// <summary>
    /// The per-message range starts at 4110, so 4107 to 4109 are not assigned here. A new event
    /// needs a number that no other field in this class already uses.
    /// </summary>
    public static readonly EventId MessageSelected =
        new(4110, nameof(MessageSelected));

    public static readonly EventId PreflightLeaseLost =
        new(4111, nameof(PreflightLeaseLost));

    public static readonly EventId AttemptStarted =
        new(4112, nameof(AttemptStarted));

    public static readonly EventId RouteResolved =
        new(4113, nameof(RouteResolved));

    public static readonly EventId RouteUnavailable =
        new(4114, nameof(RouteUnavailable));

    public static readonly EventId ProviderSendStarted =
        new(4115, nameof(ProviderSendStarted));

    public static readonly EventId ProviderCallFailed =
        new(4116, nameof(ProviderCallFailed));

    public static readonly EventId SendInterrupted =
        new(4117, nameof(SendInterrupted));

    public static readonly EventId LeaseLost =
        new(4118, nameof(LeaseLost));

    public static readonly EventId LeaseRenewalFailed =
        new(4119, nameof(LeaseRenewalFailed));

    public static readonly EventId AttemptCompleted =
        new(4120, nameof(AttemptCompleted));

    public static readonly EventId AttemptPersistenceFailed =
        new(4121, nameof(AttemptPersistenceFailed));
}
