using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Provider.Abstractions;

/// <summary>
/// Start, stop, activate, deactivate and delete take a sessionId. Connection, QR, restart, reset,
/// group and contact calls take a mobile number instead, so the two identifiers must not be
/// swapped.
/// </summary>
public interface IWhatsAppProviderSessionClient
{
    Task<ProviderLoginResult> LoginAsync(ProviderLoginRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Needs only the refresh token, not the original login request.
    /// </summary>
    Task<ProviderLoginResult> RefreshTokenAsync(string refreshToken, CancellationToken cancellationToken);
    Task<ProviderWhatsAppSession> CreateSessionAsync(string name, bool autoStart, CancellationToken cancellationToken);
    Task<IReadOnlyList<ProviderWhatsAppSession>> GetSessionsAsync(CancellationToken cancellationToken);
    Task<bool> StartAsync(string sessionId, CancellationToken cancellationToken);
    Task<bool> StopAsync(string sessionId, CancellationToken cancellationToken);
    Task<bool> ActivateAsync(string sessionId, CancellationToken cancellationToken);
    Task<bool> DeactivateAsync(string sessionId, CancellationToken cancellationToken);
    Task<bool> DeleteAsync(string sessionId, CancellationToken cancellationToken);
    Task<bool> IsConnectedAsync(string mobileNumber, CancellationToken cancellationToken);
    Task<ProviderQrResult> GetQrAsync(string mobileNumber, CancellationToken cancellationToken);
    Task<bool> RestartAsync(string mobileNumber, CancellationToken cancellationToken);
    Task<bool> ResetAsync(string mobileNumber, CancellationToken cancellationToken);
    Task<IReadOnlyList<ProviderGroup>> GetGroupsAsync(string mobileNumber, CancellationToken cancellationToken);
    Task<ProviderGroupDetails> GetGroupAsync(string mobileNumber, string groupId, CancellationToken cancellationToken);
    Task<IReadOnlyList<ProviderContact>> GetContactsAsync(string mobileNumber, CancellationToken cancellationToken);
    /// <summary>
    /// Unlike the other calls, this takes neither a session id nor a mobile number.
    /// </summary>
    Task<ProviderCustomerInfo> GetCustomerInfoAsync(CancellationToken cancellationToken);
}

public interface IWhatsAppProviderSessionClientFactory
{
    /// <summary>
    /// Creates a transport for a base URL that is already resolved. Instances
    /// are short-lived and not cached: a changed provider URL must not strand a
    /// long-lived provider facade on the previous endpoint. Callers resolve the
    /// URL within their existing operation and dispose the transport when that
    /// operation ends.
    /// </summary>
    IWhatsAppProviderSessionClient Create(string baseUrl);
}

public interface IWhatsAppProviderSessionReceptionClient
{
    /// <summary>
    /// Creates a receiving WhatsApp Web session with webhook/message reception
    /// explicitly enabled. This is not the same as IWhatsAppProviderSessionClient,
    /// which must remain useful for OTP/transactional flows.
    /// </summary>
    Task<ProviderWhatsAppSession> CreateSessionAsync(string name, bool autoStart, bool webhookEnabled, CancellationToken cancellationToken);

    /// <summary>
    /// Explicitly toggles reception for an existing session. Callers must verify
    /// the returned session when onboarding a receiving session and must not
    /// assume a newly-created session is receiving until webhookEnabled is true.
    /// </summary>
    Task<ProviderWhatsAppSession> SetWebhookAsync(string sessionId, bool enabled, CancellationToken cancellationToken);
}
