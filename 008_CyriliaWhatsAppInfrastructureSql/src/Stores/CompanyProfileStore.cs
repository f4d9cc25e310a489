using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Domain.Phones;

namespace Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;

/// <summary>
/// The first dbo.CompanyProfile row; without one the calling code is Yemen's, as accounts' phones
/// are stored with it.
/// </summary>
public sealed class CompanyProfileStore(ISqlConnectionFactory connectionFactory, ISqlCommandDialect dialect) : ICompanyProfileStore
{
    public async Task<CompanyRuntimeProfile> LoadAsync(CancellationToken cancellationToken) =>
        new((string?)await StoreSql.ScalarAsync(connectionFactory, dialect,
            "SELECT TOP (1) DefaultCountryCode FROM dbo.CompanyProfile ORDER BY CompanyProfileId;", cancellationToken).ConfigureAwait(false) ?? PhoneNumberNormalizer.YemenCallingCode);
}
