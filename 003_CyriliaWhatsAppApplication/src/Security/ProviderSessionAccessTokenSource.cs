/*
 * Supplies the access token of the active stored provider session. The session store is read on
 * every call, and nothing is cached.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Security
{
    public sealed class ProviderSessionAccessTokenSource : IProviderAccessTokenSource
    {
        private readonly IProviderSessionStore _sessionStore;
        public ProviderSessionAccessTokenSource(IProviderSessionStore sessionStore) { _sessionStore = sessionStore; }
        public async ValueTask<string?> GetAccessTokenAsync(CancellationToken cancellationToken)
        {
            StoredProviderSession? session = await _sessionStore.LoadActiveAsync(cancellationToken).ConfigureAwait(false);
            if (session == null) return null;
            // A session with no expiry counts as valid indefinitely. One whose expiry equals or
            // precedes the current UTC time yields null, the same as a missing session.
            if (session.ExpiresUtc.HasValue && session.ExpiresUtc.Value <= DateTime.UtcNow) return null;
            return session.AccessToken;
        }
    }
}
