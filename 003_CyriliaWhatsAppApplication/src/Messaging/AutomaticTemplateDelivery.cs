/*
 * Maps scheduled task kinds to template document kinds and completes a claimed auto-reply request
 * with a template response. CompleteAsync hashes a text built from the request id and action code,
 * adds the caption to the prepared payload, and hands both to the store. It wraps the store's
 * result together with the caption and a true flag.
 */
using System.Text;
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Scheduling;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Messaging;

public static class AutomaticTemplateDelivery
{
    /// <summary>
    /// The three detailed task kinds all share the DetailedStatement template, so
    /// DetailedMovedAccounts gives DetailedStatement. Any kind not listed gives null.
    /// </summary>
    public static ManualTemplateDocumentKind? ScheduledType(ScheduledTaskKind task) => task switch { ScheduledTaskKind.BalanceConfirmation => ManualTemplateDocumentKind.BalanceConfirmation, ScheduledTaskKind.DetailedEndOfDayStatement or ScheduledTaskKind.DetailedStatement or ScheduledTaskKind.DetailedMovedAccounts => ManualTemplateDocumentKind.DetailedStatement, ScheduledTaskKind.DailyDocumentsPdf => ManualTemplateDocumentKind.DailyDocumentsIndex, ScheduledTaskKind.ExchangeRates => ManualTemplateDocumentKind.ExchangeRates, _ => null };
    /// <summary>
    /// The digest depends only on the request id and action code, so the same request and action
    /// always give the same digest whatever the payload or caption.
    /// </summary>
    internal static async Task<StatementAutoReplyHandleResult> CompleteAsync(IAutoReplyRequestQueueStore store, ClaimedAutoReplyRequest request, PreparedTemplateDelivery payload, string caption, CancellationToken ct)
    { var digest = CryptoCompat.Sha256(Encoding.UTF8.GetBytes($"AutoReply|{request.AutoReplyRequestId}|{request.ActionCode}|Document|1")); var final = await store.CompleteWithTemplateResponseAsync(request, CyriliaTemplatePayloadMapper.WithCaption(payload, caption), digest, ct).ConfigureAwait(false); return new StatementAutoReplyHandleResult(final, caption, true); }
}
