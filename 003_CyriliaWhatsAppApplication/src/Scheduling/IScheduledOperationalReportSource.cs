namespace Cyrilia.WhatsApp.Application.Scheduling;

/// <summary>Read-only, internal-account aggregate for one exact business-date day scope.
/// Implementations must not count a global operation_date/current business date and must not
/// expose an account allowlist or per-account row outside RBAC.</summary>
public interface IScheduledOperationalReportSource
{
    Task<IReadOnlyList<ScheduledDocumentHistoryLine>>
        LoadDailyDocumentsAsync(
            long notificationAccountId,
            Compatibility.BusinessDate businessDate,
            CancellationToken cancellationToken);

    /// <summary>Read-only count of Exchange-side outgoing operations for one per-account local day.
    /// Implementations must never emit recipient details, message text, or cross account boundaries.</summary>
    Task<int>
        ReadOutgoingTransferCountAsync(
            long notificationAccountId,
            Compatibility.BusinessDate businessDate,
            CancellationToken cancellationToken);
}
