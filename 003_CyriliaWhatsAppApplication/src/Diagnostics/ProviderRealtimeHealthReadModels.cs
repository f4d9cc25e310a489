/*
 * Immutable read models for provider realtime connection diagnostics: a per-worker health snapshot
 * and single logged errors.
 */
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Diagnostics;

/// <summary>
/// Last-connected and last-failure fields are nullable, so a snapshot can exist before any
/// connection or failure.
/// </summary>
public sealed record ProviderRealtimeHealthSnapshot(
    string ProviderCode,
    Guid WorkerInstanceId,
    ProviderRealtimeConnectionState State,
    long RetryAttempt,
    DateTime LastStateChangedUtc,
    DateTime? LastConnectedUtc,
    DateTime? LastFailureUtc,
    string? LastFailureCode,
    string? LastFailureType,
    DateTime UpdatedUtc,
    DateTime DatabaseUtc);

/// <summary>
/// Unlike the snapshot, the error code and failure type are required here, and only the detail text
/// may be null.
/// </summary>
public sealed record ProviderRealtimeErrorItem(
    long ProviderRealtimeErrorId,
    string ProviderCode,
    Guid WorkerInstanceId,
    ProviderRealtimeConnectionState State,
    long Attempt,
    string ErrorCode,
    string FailureType,
    string? DetailText,
    DateTime CreatedUtc);
