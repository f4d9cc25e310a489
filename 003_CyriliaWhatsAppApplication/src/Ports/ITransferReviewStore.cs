/*
 * Port that loads a transfer review cycle from a source, initial cursor and coverage start, then
 * advances it, reporting success.
 */
using Cyrilia.WhatsApp.Application.Integration;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface ITransferReviewStore
{
    Task<TransferReviewCycle> LoadAsync(string sourceIdentity, string sourceVariant, long initialCursor, DateTime coverageStart, CancellationToken cancellationToken);
    Task<bool> AdvanceAsync(TransferReviewCycle cycle, long after, bool completed, long fastCursor, CancellationToken cancellationToken);
}
