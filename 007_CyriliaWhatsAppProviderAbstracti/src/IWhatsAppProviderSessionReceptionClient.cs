using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Provider.Abstractions
{
    /// <summary>
    /// Provider-owned reception lifecycle operations. It neither reads nor changes tenant state.
    /// </summary>
    public interface IWhatsAppProviderSessionReceptionClient
    {
        /// <summary>
        /// Unlike the session client's CreateSessionAsync, this fixes webhook delivery at creation
        /// time.
        /// </summary>
        Task<ProviderWhatsAppSession?> CreateSessionAsync(
            string name,
            bool autoStart,
            bool webhookEnabled,
            CancellationToken cancellationToken);

        /// <summary>
        /// Toggles webhook delivery on an existing session and returns its updated state, or null.
        /// </summary>
        Task<ProviderWhatsAppSession?> SetWebhookAsync(
            string sessionId,
            bool enabled,
            CancellationToken cancellationToken);
    }
}
