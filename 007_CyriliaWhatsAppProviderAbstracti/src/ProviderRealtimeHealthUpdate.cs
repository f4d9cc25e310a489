/*
 * Reports a provider's realtime connection state; Attempt defaults to zero and both error fields
 * to null.
 */
namespace Cyrilia.WhatsApp.Provider.Abstractions;

public sealed record ProviderRealtimeHealthUpdate(
    string ProviderCode,
    ProviderRealtimeConnectionState State,
    long Attempt = 0,
    string? ErrorCode = null,
    string? FailureType = null);
