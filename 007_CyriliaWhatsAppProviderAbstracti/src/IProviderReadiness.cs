using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Provider.Abstractions;

/// <summary>
/// Describes provider configuration readiness without exposing base URL or
/// token-entry mechanics to campaign domain code.
/// </summary>
public interface IProviderReadiness
{
    /// <summary>
    /// Callers can check this before asking for an endpoint or a token.
    /// </summary>
    ValueTask<bool> IsReadyAsync(CancellationToken cancellationToken);
}
