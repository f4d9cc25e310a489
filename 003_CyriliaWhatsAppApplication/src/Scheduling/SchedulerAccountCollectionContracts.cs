/*
 * Immutable record contracts for scheduler account collections: a stored collection, a save
 * command carrying an optional expected row version, a mutation outcome, and a notification
 * account offered as a target.
 */
using System.Collections.Generic;

namespace Cyrilia.WhatsApp.Application.Scheduling;

public sealed record SchedulerMutationResult(
    bool Succeeded,
    bool ConcurrencyConflict,
    long? ScheduledJobId,
    byte[]? RowVersion,
    string? ErrorCode);

/// <summary>
/// Record equality compares the RowVersion and NotificationAccountIds members by reference, not by
/// their contents.
/// </summary>
public sealed record SchedulerAccountCollectionRecord(
    long SchedulerAccountCollectionId,
    string DisplayName,
    bool IsEnabled,
    IReadOnlyList<long> NotificationAccountIds,
    byte[] RowVersion);

public sealed record SaveSchedulerAccountCollectionCommand(
    long? SchedulerAccountCollectionId,
    string DisplayName,
    bool IsEnabled,
    IReadOnlyList<long> NotificationAccountIds,
    string OperatorName,
    byte[]? ExpectedRowVersion);

public sealed record SchedulerTargetOption(
    long NotificationAccountId,
    string AccountNumber,
    string AccountName);
