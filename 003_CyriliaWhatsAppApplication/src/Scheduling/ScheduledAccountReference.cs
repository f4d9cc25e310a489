/*
 * Builds and parses reference strings made of the "notification-account:" prefix followed by a
 * positive decimal local account id.
 */
using System.Globalization;

namespace Cyrilia.WhatsApp.Application.Scheduling
{
    /// <summary>Builds and parses references to local notification accounts by their local id.</summary>
    public static class ScheduledAccountReference
    {
        private const string LocalPrefix = "notification-account:";
        public static string ForLocalAccount(long accountId) => LocalPrefix + accountId.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// The prefix check ignores surrounding whitespace and letter case; a null reference gives
        /// false.
        /// </summary>
        public static bool IsLocalAccount(string? reference) => reference?.Trim().StartsWith(LocalPrefix, System.StringComparison.OrdinalIgnoreCase) == true;
        public static bool TryGetLocalAccountId(string? reference, out long accountId)
        {
            accountId = 0;
            // NumberStyles.None rejects signs, inner spaces and separators, so
            // "notification-account: 5" fails, and an id of 0 also fails; accountId is 0 whenever
            // this returns false.
            return IsLocalAccount(reference) && long.TryParse(reference!.Trim().Substring(LocalPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out accountId) && accountId > 0;
        }
    }
}
