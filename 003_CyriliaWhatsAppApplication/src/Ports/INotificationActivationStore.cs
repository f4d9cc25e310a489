namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>Explicitly links one owned notification row to a WhatsApp service in the local product database.
/// Implementations must lock by service, choose exactly one ID-ordered owned row when duplicate phone links
/// already exist, and must not synthesize an account.</summary>
public interface INotificationActivationStore
{
    /// <summary>
    /// Returns false when no owned row could be linked; an account is never created to make this
    /// succeed.
    /// </summary>
    Task<bool> ActivateAsync(
        long? notificationAccountId,
        string normalizedPhone,
        string? serviceCode,
        CancellationToken cancellationToken);
}
