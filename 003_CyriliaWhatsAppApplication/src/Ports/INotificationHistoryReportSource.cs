namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>Bounded per-account lookup of native successful outgoing notification sends. The result is rendered
/// only as a safe PNG attachment and must not be interpreted as ownership evidence.</summary>
public interface INotificationHistoryReportSource
{
    /// <summary>
    /// Loads at most maximumItems sends of one event type between startUtc and endUtc.
    /// </summary>
    Task<AutoReply.NotificationHistorySnapshot>
        LoadAsync(
            long notificationAccountId,
            string eventType,
            DateTime startUtc,
            DateTime endUtc,
            int maximumItems,
            CancellationToken cancellationToken);
}
