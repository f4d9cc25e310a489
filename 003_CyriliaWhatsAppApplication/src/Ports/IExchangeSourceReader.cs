namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>Read-only adapter over a compatible Cyrilia.Exchange schema. Implementations must
/// use bounded, provider-parameterized SELECT commands only; callers own batch validation,
/// checkpointing and transaction scope.</summary>
public interface IExchangeSourceReader<T>
{
    /// <summary>
    /// Reads up to batchSize rows after the two-part cursor; null cursors start from the beginning.
    /// </summary>
    Task<IReadOnlyList<T>> ReadBatchAsync(
        string? cursor1,
        string? cursor2,
        int batchSize,
        CancellationToken cancellationToken);
}
