/*
 * Contract for provider session management: login and token refresh, then lifecycle calls keyed by
 * a provider session ID, then device calls keyed by a mobile number, plus group, contact and
 * customer queries. Nullable results leave room for an implementation to return no value instead
 * of a result object; list results are read-only.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Provider.Abstractions
{
    /// <summary>
    /// Reserved lifecycle capability for the provider WhatsApp session. This contract intentionally carries no public business or application dependencies.
    /// </summary>
    public interface IWhatsAppProviderSessionClient
    {
        /// <summary>
        /// Returns a nullable result, so callers have to handle a null login outcome as well as a
        /// populated result.
        /// </summary>
        Task<ProviderLoginResult?> LoginAsync(ProviderLoginRequest request, CancellationToken cancellationToken);
        Task<ProviderLoginResult?> RefreshTokenAsync(string refreshToken, CancellationToken cancellationToken);
        Task<ProviderWhatsAppSession?> CreateSessionAsync(string name, bool autoStart, CancellationToken cancellationToken);
        Task<IReadOnlyList<ProviderWhatsAppSession>> GetSessionsAsync(CancellationToken cancellationToken);
        /// <summary>
        /// Start, stop, activate, deactivate and delete all take the session ID that
        /// CreateSessionAsync or GetSessionsAsync yields, and report only a boolean.
        /// </summary>
        Task<bool> StartAsync(string sessionId, CancellationToken cancellationToken);
        Task<bool> StopAsync(string sessionId, CancellationToken cancellationToken);
        Task<bool> ActivateAsync(string sessionId, CancellationToken cancellationToken);
        Task<bool> DeactivateAsync(string sessionId, CancellationToken cancellationToken);
        Task<bool> DeleteAsync(string sessionId, CancellationToken cancellationToken);
        /// <summary>
        /// From here on, operations are addressed by the device's mobile number rather than by
        /// session ID.
        /// </summary>
        Task<bool> IsConnectedAsync(string mobileNumber, CancellationToken cancellationToken);
        Task<ProviderQrResult?> GetQrAsync(string mobileNumber, CancellationToken cancellationToken);
        Task<bool> RestartAsync(string mobileNumber, CancellationToken cancellationToken);
        Task<bool> ResetAsync(string mobileNumber, CancellationToken cancellationToken);
        Task<IReadOnlyList<ProviderGroup>> GetGroupsAsync(string mobileNumber, CancellationToken cancellationToken);
        Task<ProviderGroupDetails?> GetGroupAsync(string mobileNumber, string groupId, CancellationToken cancellationToken);
        Task<IReadOnlyList<ProviderContact>> GetContactsAsync(string mobileNumber, CancellationToken cancellationToken);
        /// <summary>
        /// Takes no session or number, only cancellation.
        /// </summary>
        Task<ProviderCustomerInfo?> GetCustomerInfoAsync(CancellationToken cancellationToken);
    }
}
