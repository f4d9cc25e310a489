/*
 * Queue operations for template sends. A claimed outbound message can be rejected during
 * preparation with a safe error code, or submitted with a frozen request and then completed with
 * the submit result. Status follow-ups are claimed separately under their own owner, lease and
 * batch size. They are renewed, completed with a status result and next check time, and recovered
 * in bulk once expired, with a count returned.
 */
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Ports;

public interface IOutboundTemplateQueueStore
{
    Task<bool> RejectPreparationAsync(
        ClaimedOutboundMessage message,
        string safeErrorCode,
        CancellationToken ct);

    Task<bool> StartSubmissionAsync(
        ClaimedOutboundMessage message,
        FrozenTemplateSendRequest request,
        CancellationToken ct);

    Task<bool> CompleteSubmissionAsync(
        ClaimedOutboundMessage message,
        TemplateSubmitResult result,
        CancellationToken ct);

    Task<IReadOnlyList<ClaimedTemplateFollowUp>> ClaimFollowUpAsync(
        string owner,
        TimeSpan lease,
        int batch,
        CancellationToken ct);

    Task<bool> RenewFollowUpLeaseAsync(
        ClaimedTemplateFollowUp message,
        TimeSpan lease,
        CancellationToken ct);

    Task<bool> CompleteFollowUpAsync(
        ClaimedTemplateFollowUp message,
        TemplateStatusResult result,
        DateTime nextCheckUtc,
        CancellationToken ct);

    Task<int> RecoverExpiredAsync(CancellationToken ct);
}
