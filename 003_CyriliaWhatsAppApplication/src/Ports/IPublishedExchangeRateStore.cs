using Cyrilia.WhatsApp.Application.AutoReply;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>Supplies only enabled, price-bearing account-currency pairs for the exchange-rate
/// report. Implementations must decode bounded rows/characters and never expose a failed source
/// store as an empty but authoritative rate table.</summary>
public interface IPublishedExchangeRateStore
{
    /// <summary>
    /// An empty list means there are no enabled pairs; a failing store must throw rather than
    /// return empty.
    /// </summary>
    Task<IReadOnlyList<PublishedExchangeRateLine>> LoadEnabledAsync(
        CancellationToken cancellationToken);
}
