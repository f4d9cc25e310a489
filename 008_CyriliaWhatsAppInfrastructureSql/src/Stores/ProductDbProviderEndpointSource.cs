using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// The provider base URL and plan features are those of the enabled provider account, read on each
/// call so a new login takes effect without a restart.
/// </summary>
public sealed class ProductDbProviderEndpointSource(IProviderAccountStore accountStore) : IProviderEndpointSource, IProviderFeatureSource
{
    public async ValueTask<string> GetBaseUrlAsync(CancellationToken cancellationToken)
    {
        var account = await accountStore.LoadActiveAsync(cancellationToken).ConfigureAwait(false);
        return account is null || string.IsNullOrWhiteSpace(account.BaseUrl)
            ? throw new InvalidOperationException("PROVIDER_ACCOUNT_NOT_CONFIGURED")
            : account.BaseUrl;
    }

    /// <summary>
    /// A feature is enabled when the account's stored features (dbo.ProviderFeature) name it,
    /// ignoring case as the store does when it merges them; without an enabled account none is.
    /// </summary>
    public async ValueTask<bool> HasFeatureAsync(string featureCode, CancellationToken cancellationToken)
    {
        var account = await accountStore.LoadActiveAsync(cancellationToken).ConfigureAwait(false);
        return account is not null && account.Features.Contains(featureCode, StringComparer.OrdinalIgnoreCase);
    }
}
