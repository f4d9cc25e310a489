using System.Collections.Generic;
using System.Threading;

namespace Cyrilia.WhatsApp.Provider.Abstractions;

/// <summary>
/// Streams incoming WhatsApp message deliveries from an already-authenticated
/// receiving session. Implementations are transport-only: they do not persist
/// messages, download media, compile bots, or invoke workflows.
/// </summary>
public interface IWhatsAppProviderIncomingSource
{
    /// <summary>
    /// Deliveries arrive as a stream, while persistence, media download and workflows stay with the
    /// caller.
    /// </summary>
    IAsyncEnumerable<ProviderIncomingDelivery> ListenAsync(CancellationToken cancellationToken);
}
