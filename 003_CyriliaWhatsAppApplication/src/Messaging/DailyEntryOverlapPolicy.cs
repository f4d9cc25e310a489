/*
 * Decides whether an entrant transfer counts as covering a daily entry, and after validating the
 * request it answers no every time.
 */
namespace Cyrilia.WhatsApp.Application.Messaging;

public static class DailyEntryOverlapPolicy
{
    /// <summary>
    /// The application never treats an entrant transfer as a proven covering transfer.
    /// </summary>
    public static DailyEntryOverlapDecision Evaluate(DailyEntryOverlapPreference preference, bool transferServesDestination, string purpose)
    {
        // An undefined preference or blank purpose throws instead of returning a decision.
        if (!Enum.IsDefined(typeof(DailyEntryOverlapPreference), preference) || string.IsNullOrWhiteSpace(purpose))
            throw new ArgumentException("Invalid overlap request.");
        // Both flags stay false; transferServesDestination only selects the reason string.
        return new DailyEntryOverlapDecision(
            false,
            false,
            transferServesDestination
                ? "DailyEntryTransferRelationshipUnverified"
                : "TransferDoesNotServeDestination");
    }
}
