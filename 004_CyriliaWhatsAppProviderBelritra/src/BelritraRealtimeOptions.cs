/*
 * Settings for a reconnecting realtime connection: backoff timing, the automatic retry count, the
 * size and lifetime of the duplicate-event cache, and the authentication poll interval. Create
 * takes any time span left unspecified from Default. It checks every value and throws
 * ArgumentOutOfRangeException naming the offending parameter. Building the record through its
 * constructor skips all of these checks.
 */
using System;

namespace Cyrilia.WhatsApp.Provider.Belritra;

public sealed record BelritraRealtimeOptions(
    bool Enabled,
    string? TenantId,
    TimeSpan ReconnectInitialDelay,
    TimeSpan ReconnectMaximumDelay,
    double ReconnectBackoffFactor,
    double ReconnectJitterRatio,
    int AutomaticReconnectAttempts,
    int DeduplicationCapacity,
    TimeSpan DeduplicationExpiration,
    TimeSpan AuthenticationPollInterval)
{
    /// <summary>
    /// Not a constructor parameter, so Create always leaves it false. It can only be set with an
    /// object initializer or a with-expression.
    /// </summary>
    public bool AcceptAnyCertificate { get; init; }

    public static BelritraRealtimeOptions Create(
        bool enabled,
        string? tenantId = null,
        TimeSpan? reconnectInitialDelay = null,
        TimeSpan? reconnectMaximumDelay = null,
        double reconnectBackoffFactor = 2,
        double reconnectJitterRatio = 0.2,
        int automaticReconnectAttempts = 8,
        int deduplicationCapacity = 10000,
        TimeSpan? deduplicationExpiration = null,
        TimeSpan? authenticationPollInterval = null)
    {
        var initial = reconnectInitialDelay ?? Default.ReconnectInitialDelay;
        var maximum = reconnectMaximumDelay ?? Default.ReconnectMaximumDelay;
        var expiration = deduplicationExpiration ?? Default.DeduplicationExpiration;
        var poll = authenticationPollInterval ?? Default.AuthenticationPollInterval;

        // A zero initial delay is allowed, but the maximum must not be below the initial delay.
        // With the defaults, that is 1 s ≤ 30 s.
        if (initial < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(reconnectInitialDelay));
        if (maximum < initial) throw new ArgumentOutOfRangeException(nameof(reconnectMaximumDelay));
        // All bounds are inclusive: factor 1–100, jitter 0–1, attempts 1–100, capacity
        // 1–1,000,000.
        if (reconnectBackoffFactor is < 1 or > 100)
            throw new ArgumentOutOfRangeException(nameof(reconnectBackoffFactor));
        if (reconnectJitterRatio is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(reconnectJitterRatio));
        if (automaticReconnectAttempts is < 1 or > 100)
            throw new ArgumentOutOfRangeException(nameof(automaticReconnectAttempts));
        if (deduplicationCapacity is < 1 or > 1_000_000)
            throw new ArgumentOutOfRangeException(nameof(deduplicationCapacity));
        // Unlike the initial delay, expiration and poll interval must be strictly positive.
        if (expiration <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(deduplicationExpiration));
        if (poll <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(authenticationPollInterval));

        return new BelritraRealtimeOptions(
            enabled,
            NullIfWhiteSpace(tenantId),
            initial,
            maximum,
            reconnectBackoffFactor,
            reconnectJitterRatio,
            automaticReconnectAttempts,
            deduplicationCapacity,
            expiration,
            poll);
    }

    /// <summary>
    /// Also the source of the fallback time spans in Create. Its numbers match Create's parameter
    /// defaults.
    /// </summary>
    public static BelritraRealtimeOptions Default { get; } = new(
        Enabled: true,
        TenantId: null,
        ReconnectInitialDelay: TimeSpan.FromSeconds(1),
        ReconnectMaximumDelay: TimeSpan.FromSeconds(30),
        ReconnectBackoffFactor: 2,
        ReconnectJitterRatio: 0.2,
        AutomaticReconnectAttempts: 8,
        DeduplicationCapacity: 10_000,
        DeduplicationExpiration: TimeSpan.FromHours(6),
        AuthenticationPollInterval: TimeSpan.FromSeconds(5));

    private static string? NullIfWhiteSpace(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
