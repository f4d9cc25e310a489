/*
 * Maps scheduled task kinds to template document kinds, and completes a claimed auto-reply request
 * with a captioned template response. CompleteAsync hashes a string built from the request's id
 * and action code, then hands that digest and the captioned payload to the store.
 */
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Scheduling;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Messaging;

public static class AutomaticTemplateDelivery
{
    /// <summary>
    /// Three detailed task kinds share one document kind, and any kind not listed returns null.
    /// </summary>
    public static ManualTemplateDocumentKind? ScheduledType(ScheduledTaskKind task) => task switch
    {
        ScheduledTaskKind.BalanceConfirmation => ManualTemplateDocumentKind.BalanceConfirmation,
        ScheduledTaskKind.DetailedEndOfDayStatement or ScheduledTaskKind.DetailedStatement
            or ScheduledTaskKind.DetailedMovedAccounts => ManualTemplateDocumentKind.DetailedStatement,
        ScheduledTaskKind.DailyDocumentsPdf => ManualTemplateDocumentKind.DailyDocumentsIndex,
        ScheduledTaskKind.ExchangeRates => ManualTemplateDocumentKind.ExchangeRates,
        _ => null
    };

    internal static async Task<StatementAutoReplyHandleResult> CompleteAsync(
        IAutoReplyRequestQueueStore store,
        ClaimedAutoReplyRequest request,
        PreparedTemplateDelivery payload,
        string caption,
        CancellationToken ct)
    {
        // The digest depends only on the request id and action code, so the same request always
        // yields the same digest.
        var digest = CryptoCompat.Sha256(System.Text.Encoding.UTF8.GetBytes(
            $"AutoReply|{request.AutoReplyRequestId}|{request.ActionCode}|Document|1"));
        var completed = await store.CompleteWithTemplateResponseAsync(
            request,
            CyriliaTemplatePayloadMapper.WithCaption(payload, caption),
            digest,
            ct).ConfigureAwait(false);
        // The third argument is always true, whatever the store returned.
        return new StatementAutoReplyHandleResult(completed, caption, true);
    }
}
