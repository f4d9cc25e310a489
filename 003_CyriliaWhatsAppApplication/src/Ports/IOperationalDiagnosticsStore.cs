using Cyrilia.WhatsApp.Application.Diagnostics;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>Read-only operational snapshots consumed by the dashboard. Implementations may aggregate from
/// product and Exchange tables, but must never expose secrets, raw provider artifacts or provider content.</summary>
public interface IOperationalDiagnosticsStore
{
    /// <summary>
    /// Builds the dashboard snapshot.
    /// </summary>
    Task<DashboardSnapshot> ReadDashboardAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Builds the settings diagnostics snapshot.
    /// </summary>
    Task<SettingsDiagnosticsSnapshot> ReadSettingsAsync(CancellationToken cancellationToken);
}
