using Cyrilia.WhatsApp.Application.Integration;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface ITransferOperationSourceReader
{
    /// <summary>Reads a deterministic commit-ordered transfer batch after the validated cursor.
    /// Providers must use only bounded commands aligned with validated preparation/provider states.</summary>
    Task<IReadOnlyList<TransferOperationCandidate>> ReadBatchAsync(
        TransferOperationReadRequest request,
        CancellationToken cancellationToken);
}
