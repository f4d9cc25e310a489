using Cyrilia.WhatsApp.Application.Integration;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>
/// Reads transfer receiving candidates from the source system.
/// </summary>
public interface ITransfersReceivingSourceReader
{
    /// <summary>Reads a deterministic transfer receiving batch after the validated cursor.
    /// Providers must use only bounded company-filtered SELECT commands and Exchange mappings.</summary>
    Task<IReadOnlyList<TransferReceivingCandidate>> ReadBatchAsync(
        TransferReceivingReadRequest request,
        CancellationToken cancellationToken);
}
