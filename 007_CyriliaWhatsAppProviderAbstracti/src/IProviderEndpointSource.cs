using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Provider.Abstractions;

/// <summary>
/// Resolves the current Belritra base URL. Resolution may wait for provider
/// configuration readiness, so implementations must not make this service
/// readiness-gated at service-provider construction time.
/// </summary>
public interface IProviderEndpointSource
{
    /// <summary>
    /// This may wait until provider configuration is ready, so pass a cancellation token that
    /// bounds the wait.
    /// </summary>
    ValueTask<string> GetBaseUrlAsync(CancellationToken cancellationToken);
}
