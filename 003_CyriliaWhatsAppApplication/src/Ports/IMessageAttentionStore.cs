/*
 * Applies one reviewed value to a batch of attention changes, recording the operator name and an
 * optional note.
 */
using Cyrilia.WhatsApp.Application.Messages;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IMessageAttentionStore
{
    Task<MessageAttentionUpdateResult> SetReviewAsync(
        IReadOnlyList<MessageAttentionChange> changes,
        bool reviewed,
        string operatorName,
        string? note,
        CancellationToken cancellationToken);
}
