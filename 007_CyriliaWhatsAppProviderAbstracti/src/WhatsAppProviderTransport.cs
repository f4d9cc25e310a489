using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Provider.Abstractions
{
    /// <summary>
    /// Provider call endpoint resolving.
    /// </summary>
    public interface IProviderEndpointSource
    {
        /// <summary>
        /// ValueTask lets implementations return a cached value without allocating a task.
        /// </summary>
        ValueTask<string> GetBaseUrlAsync(CancellationToken cancellationToken);
    }

    public interface IProviderAccessTokenSource
    {
        ValueTask<string> GetAccessTokenAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Acquires a replacement only when the current token has been rejected.
    /// </summary>
    public interface IProviderRefreshableAccessTokenSource : IProviderAccessTokenSource
    {
        /// <summary>
        /// Passing the rejected token lets an implementation skip a refresh when another caller has
        /// already replaced it; null means no specific token was rejected.
        /// </summary>
        ValueTask<string> RefreshAccessTokenAsync(string? rejectedAccessToken, CancellationToken cancellationToken);
    }
}
