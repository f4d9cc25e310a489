/*
 * Supplies the provider access token from the active stored session, or null when no session
 * exists.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Security;

public sealed class ProviderSessionAccessTokenSource(IProviderSessionStore sessionStore) : IProviderAccessTokenSource
{
    public async ValueTask<string?> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        var session = await sessionStore.LoadActiveAsync(cancellationToken).ConfigureAwait(false);
        // A session without an expiry counts as valid. An expiry equal to the current UTC time
        // already counts as expired.
        return session?.ExpiresUtc is { } expiresUtc && expiresUtc <= DateTime.UtcNow ? null : session?.AccessToken;
    }
}
