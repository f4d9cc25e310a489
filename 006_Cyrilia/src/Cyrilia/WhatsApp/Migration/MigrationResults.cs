namespace Cyrilia.WhatsApp.Migration;

public sealed record LegacyMigrationSummary(string PlanSha256, int EntityCount, int WarningCount, int BlockingIssueCount, IReadOnlyDictionary<string, long> DeferredRowCounts, string ReportPath);

public sealed record LegacyMigrationExecutionSummary(Guid MigrationRunId, int InsertedOrUpdated, int Unchanged, int WarningCount);

internal sealed record MigrationApplyResult(Guid MigrationRunId, int InsertedOrUpdated, int Unchanged, int WarningCount);

/// <summary>
/// Values of MigrationIssue.Severity.
/// </summary>
internal static class MigrationSeverity
{
    public const byte RequiresOperatorReview = 1;
    public const byte Blocking = 2;
}
