using Cyrilia.WhatsApp.Application.ExchangeRates;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>
/// Operator management of published exchange rates.
/// </summary>
public interface IPublishedExchangeRateManagementStore
{
    /// <summary>
    /// Lists all published rates.
    /// </summary>
    Task<IReadOnlyList<PublishedExchangeRateItem>> ReadAsync(CancellationToken ct);
    /// <summary>
    /// Imports a rate on behalf of the operator; a name an existing rate already has gives
    /// RATE_ALREADY_EXISTS.
    /// </summary>
    Task<PublishedExchangeRateMutation> ImportAsync(ImportPublishedExchangeRate rate, string operatorName, CancellationToken ct);
    /// <summary>
    /// Replaces the name and prices of a rate under the row-version check; a name another rate
    /// already has gives RATE_ALREADY_EXISTS.
    /// </summary>
    Task<PublishedExchangeRateMutation> UpdateAsync(long id, byte[] rowVersion, ImportPublishedExchangeRate rate, string operatorName, CancellationToken ct);
    /// <summary>
    /// rowVersion must match the stored row, so a concurrent edit is rejected rather than
    /// overwritten.
    /// </summary>
    Task<PublishedExchangeRateMutation> SetEnabledAsync(long id, byte[] rowVersion, bool enabled, string operatorName, CancellationToken ct);
    /// <summary>
    /// Deletes under the same row-version check.
    /// </summary>
    Task<PublishedExchangeRateMutation> DeleteAsync(long id, byte[] rowVersion, string operatorName, CancellationToken ct);
}
