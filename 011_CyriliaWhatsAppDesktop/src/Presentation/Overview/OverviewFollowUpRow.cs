/*
 * Immutable row of four display strings, including a count kept as text.
 */
namespace Cyrilia.WhatsApp.Desktop.Presentation.Overview;

public sealed record OverviewFollowUpRow(
    string Title,
    string Count,
    string Detail,
    string Target);
