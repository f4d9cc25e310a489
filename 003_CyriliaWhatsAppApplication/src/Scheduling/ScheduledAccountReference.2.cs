/*
 * Builds and reads string references made of a fixed prefix plus a local account number, so a
 * schedule can point at an account by text.
 */
using System.Globalization;

namespace Cyrilia.WhatsApp.Application.Scheduling;

/// <summary>Stable provider-independent linkage supplied to schedules from the durable account card directory.</summary>
public static class ScheduledAccountReference
{
    private const string LocalPrefix = "notification-account:";
    public static string ForLocalAccount(long accountId) => LocalPrefix + accountId.ToString(CultureInfo.InvariantCulture);
    public static bool IsLocalAccount(string? reference) =>
        reference?.Trim().StartsWith(LocalPrefix, StringComparison.OrdinalIgnoreCase) == true;
    /// <summary>
    /// Outer whitespace and any letter case of the prefix are accepted. NumberStyles.None rejects
    /// signs and inner spaces, and zero fails. For example, " Notification-Account:42 " yields 42.
    /// </summary>
    public static bool TryGetLocalAccountId(string? reference, out long accountId)
    {
        accountId = 0;
        return IsLocalAccount(reference) &&
            long.TryParse(reference!.Trim()[LocalPrefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out accountId) && accountId > 0;
    }
}
