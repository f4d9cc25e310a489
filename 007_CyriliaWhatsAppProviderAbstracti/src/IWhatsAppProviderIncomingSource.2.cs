using System.Collections.Generic;
using System.Threading;

namespace Cyrilia.WhatsApp.Provider.Abstractions
{
    /// <summary>
    /// Consumes the provider event stream.
    /// </summary>
    public interface IWhatsAppProviderIncomingSource
    {
        /// <summary>
        /// Async stream of deliveries; cancelling the token ends the enumeration.
        /// </summary>
        IAsyncEnumerable<ProviderIncomingDelivery> ListenAsync(
            CancellationToken cancellationToken);
    }
}
