using System;

namespace Cyrilia.WhatsApp.Desktop.Presentation.SystemAdministration;

/// <summary>
/// Presentation row for diagnostic events.
/// </summary>
public sealed record SystemDiagnosticEventRow(long Id, string? EventName, byte Severity, DateTime CreatedUtc)
{
    /// <summary>
    /// The UTC timestamp converted to local time for display.
    /// </summary>
    public DateTime CreatedLocal => DateTime.SpecifyKind(CreatedUtc, DateTimeKind.Utc).ToLocalTime();
}
