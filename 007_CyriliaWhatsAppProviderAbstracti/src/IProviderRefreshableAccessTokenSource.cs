using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Provider.Abstractions;

/// <summary>
/// Permits transport recovery without exposing provider session mechanics to
/// campaign, template, or profile domain code.
/// </summary>
public interface IProviderRefreshableAccessTokenSource : IProviderAccessTokenSource
{
    /// <summary>
    /// Takes the token the provider rejected and returns a replacement for retrying the transport
    /// call.
    /// </summary>
    ValueTask<string> RefreshAccessTokenAsync(string rejectedAccessToken, CancellationToken cancellationToken);
}
