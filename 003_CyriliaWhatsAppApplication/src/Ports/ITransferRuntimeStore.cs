using Cyrilia.WhatsApp.Application.Integration;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>Loads exact-code-scoped per-account/operation Transfer+SendViaMobile states from $ExchangeEvent,
/// $ExchangeTransactionsPreparing and its immutable Approved flag; never inferred from metadata or fields.</summary>
public interface ITransferRuntimeStore
{
    /// <summary>
    /// When loadDocumentNames is false, document names are not loaded.
    /// </summary>
    Task<TransferSourceState>
        LoadAsync(string sourceCode, string operationCode, bool loadDocumentNames, CancellationToken cancellationToken);
}
