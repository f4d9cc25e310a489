using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Provider.Abstractions;

/// <summary>
/// Supplies a caller-owned bearer token to Belritra's transport layer without
/// exposing token transport details to campaign, templates, or profile code.
/// </summary>
public interface IProviderAccessTokenSource
{
    /// <summary>
    /// Gets the current access token or an empty token if the current
    /// actor cannot authenticate to the provider.
    /// </summary>
    ValueTask<string> GetAccessTokenAsync(CancellationToken cancellationToken);
}
