/*
 * Supplies the overview screen's localized labels and a row type for its reception issue table.
 * OverviewText looks up every label through one ResourceManager bound to the OverviewStrings
 * resource in this assembly. It uses the current UI culture at the moment each property is read,
 * so a culture change shows up on the next read. A missing entry yields the key name instead of
 * null.
 */
using System;
using System.Globalization;
using System.Resources;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Overview;

/// <summary>
/// Immutable row for the reception issue table, with value equality from the record, so two rows
/// with identical fields compare equal.
/// </summary>
public sealed record OverviewReceptionIssueRow(DateTime CreatedLocal, string State, long Attempt, string Code, string FailureType);

public static class OverviewText
{
    /// <summary>
    /// This base name must match the full name of the embedded resource. If it does not match, the
    /// first Get call throws MissingManifestResourceException rather than falling back to the key.
    /// </summary>
    private static readonly ResourceManager _resources = new(
        "Cyrilia.WhatsApp.Desktop.Presentation.Overview.OverviewStrings",
        typeof(OverviewText).Assembly);

    /// <summary>
    /// GetString returns null for an absent entry, which is then replaced by the key. For example,
    /// Get("Title") yields "Title" if that entry is missing, so bindings never receive null.
    /// </summary>
    private static string Get(string key) => _resources.GetString(key, CultureInfo.CurrentUICulture) ?? key;
    /// <summary>
    /// Each property calls Get on every read and caches nothing. Every property name is identical
    /// to its resource key.
    /// </summary>
    public static string Title => Get("Title");
    public static string Refresh => Get("Refresh");
    public static string Scope => Get("Scope");
    public static string Followup => Get("Followup");
    public static string OpenOutbox => Get("OpenOutbox");
    public static string Item => Get("Item");
    public static string Count => Get("Count");
    public static string Meaning => Get("Meaning");
    public static string Action => Get("Action");
    public static string Awaiting => Get("Awaiting");
    public static string AwaitingWhy => Get("AwaitingWhy");
    public static string OpenFailed => Get("OpenFailed");
    public static string ReviewWhy => Get("ReviewWhy");
    public static string OpenStopped => Get("OpenStopped");
    public static string StoppedWhy => Get("StoppedWhy");
    public static string Unknown => Get("Unknown");
    public static string Created => Get("Created");
    public static string Pending => Get("Pending");
    public static string Sent => Get("Sent");
    public static string Retry => Get("Retry");
    public static string Failed => Get("Failed");
    public static string NeedsAttention => Get("NeedsAttention");
    public static string MetricNote => Get("MetricNote");
    public static string Shortcuts => Get("Shortcuts");
    public static string Compose => Get("Compose");
    public static string Accounts => Get("Accounts");
    public static string Tasks => Get("Tasks");
    public static string Templates => Get("Templates");
    public static string Service => Get("Service");
    public static string Advanced => Get("Advanced");
    public static string Components => Get("Components");
    public static string Hours => Get("Hours");
    public static string Attempts => Get("Attempts");
    public static string ReceptionIssues => Get("ReceptionIssues");
    public static string Events => Get("Events");
    public static string Worker => Get("Worker");
    public static string Reception => Get("Reception");
    public static string Sending => Get("Sending");
    public static string RefreshRead => Get("RefreshRead");
    public static string Hour => Get("Hour");
    public static string Time => Get("Time");
    public static string MessageId => Get("MessageId");
    public static string Operation => Get("Operation");
    public static string State => Get("State");
    public static string Attempt => Get("Attempt");
    public static string Result => Get("Result");
    public static string Code => Get("Code");
    public static string Duration => Get("Duration");
    public static string FailureType => Get("FailureType");
    public static string EventId => Get("EventId");
    public static string EventName => Get("EventName");
    public static string Severity => Get("Severity");
    public static string ReceptionWindow => Get("ReceptionWindow");
    public static string EventWindow => Get("EventWindow");
    public static string AccountsEnabled => Get("AccountsEnabled");
    public static string GroupsEnabled => Get("GroupsEnabled");
    public static string Schema => Get("Schema");
    public static string Stopped => Get("Stopped");
    public static string Rate => Get("Rate");
    public static string RateNote => Get("RateNote");
    public static string Oldest => Get("Oldest");
    public static string ReadAt => Get("ReadAt");
    public static string NoActivity => Get("NoActivity");
    public static string ExpiredLeases => Get("ExpiredLeases");
    public static string OutboundTitle => Get("OutboundTitle");
    public static string HourFailed => Get("HourFailed");
    public static string AttemptTotal => Get("AttemptTotal");
    /// <summary>
    /// A new label needs both a property here and a matching entry in OverviewStrings; without the
    /// entry, the screen shows the raw key.
    /// </summary>
    public static string AccessDenied => Get("AccessDenied");
}
