/*
 * Loads the company runtime profile, which holds the default country calling code.
 */
namespace Cyrilia.WhatsApp.Application.Ports;

public interface ICompanyProfileStore
{
    Task<CompanyRuntimeProfile> LoadAsync(CancellationToken cancellationToken);
}

public sealed record CompanyRuntimeProfile(string DefaultCountryCallingCode);
