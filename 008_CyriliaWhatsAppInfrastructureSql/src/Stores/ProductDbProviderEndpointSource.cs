using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// The provider base URL is that of the enabled provider account, read on each call so a new login
/// takes effect without a restart.
/// </summary>
public sealed class ProductDbProviderEndpointSource(IProviderAccountStore accountStore) : IProviderEndpointSource
{
    public async ValueTask<string> GetBaseUrlAsync(CancellationToken cancellationToken)
    {
        var account = await accountStore.LoadActiveAsync(cancellationToken).ConfigureAwait(false);
        return account is null || string.IsNullOrWhiteSpace(account.BaseUrl)
            ? throw new InvalidOperationException("PROVIDER_ACCOUNT_NOT_CONFIGURED")
            : account.BaseUrl;
    }
}
