using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// The first dbo.CompanyProfile row; without one the calling code is empty.
/// </summary>
public sealed class CompanyProfileStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : ICompanyProfileStore
{
    public async Task<CompanyRuntimeProfile> LoadAsync(CancellationToken cancellationToken) =>
        new((string?)await StoreSql.ScalarAsync(connectionFactory, dialect,
            "SELECT TOP (1) DefaultCountryCode FROM dbo.CompanyProfile ORDER BY CompanyProfileId;", cancellationToken).ConfigureAwait(false) ?? "");
}
