/*
 * Drains one claimed batch of outbound messages. For each message the optional daily-entry guard
 * may defer or refuse it. Unrefused template payloads go to SubmitOutboundTemplateUseCase, and
 * every other message goes through SendOneAsync. SendOneAsync opens an attempt, chooses a session,
 * calls the provider under a renewing lease and stores the result with a retry decision. A refusal
 * still passes through SendOneAsync so it is stored as a permanent failure. A lost lease yields
 * null and is counted as lost, and the totals are logged and returned.
 */
using System.Diagnostics;
using System.Globalization;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Domain.Messaging;
using Cyrilia.WhatsApp.Provider.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cyrilia.WhatsApp.Application.Messaging;

/// <summary>
/// TransferLiveSendEnabled carries CYRILIA_ENABLE_TRANSFER_LIVE_SEND; DefaultSessionId is the
/// session used when neither the message nor the router names one.
/// </summary>
public sealed record OutboundDispatchOptions(bool TransferLiveSendEnabled, RetryPolicy RetryPolicy, string? DefaultSessionId = null);

/// <summary>
/// Claims a batch, sends each standard message through the provider and stores the result with its
/// retry decision. Template payloads are handed to SubmitOutboundTemplateUseCase.
/// </summary>
public sealed class DispatchOutboundMessagesUseCase
{
    private readonly IOutboundQueueStore queue;
    private readonly IWhatsAppProvider provider;
    private readonly OutboundDispatchOptions options;
    /// <summary>
    /// Optional; without it a message naming no session falls straight to DefaultSessionId.
    /// </summary>
    private readonly IWhatsAppDeviceRouter? router;
    /// <summary>
    /// Null when no template sender is configured; template messages are then refused.
    /// </summary>
    private readonly SubmitOutboundTemplateUseCase? templates;
    private readonly ILogger logger;
    /// <summary>
    /// Optional; without it daily-entry messages are sent with no source check.
    /// </summary>
    private readonly IDailyEntryDispatchGuard? dailyEntries;

    public DispatchOutboundMessagesUseCase(IOutboundQueueStore queue, IWhatsAppProvider provider, OutboundDispatchOptions options, IWhatsAppDeviceRouter? router = null, SubmitOutboundTemplateUseCase? templates = null, ILogger<DispatchOutboundMessagesUseCase>? logger = null, IDailyEntryDispatchGuard? dailyEntries = null)
    { this.queue = queue; this.provider = provider; this.options = options; this.router = router; this.templates = templates; this.logger = logger ?? NullLogger<DispatchOutboundMessagesUseCase>.Instance; this.dailyEntries = dailyEntries; }

    /// <summary>
    /// Template submissions add the counts reported by SubmitOutboundTemplateUseCase; a deferred
    /// daily entry counts as retry, or as lost when DeferAsync returns false.
    /// </summary>
    public async Task<DispatchBatchResult> ExecuteAsync(string leaseOwner, TimeSpan leaseDuration, int batchSize, CancellationToken ct)
    {
        // leaseDuration is also passed to SendOneAsync for the lease kept during the provider
        // call.
        var claimed = await queue.ClaimAsync(leaseOwner, leaseDuration, batchSize, ct).ConfigureAwait(false);
        int sent = 0, retry = 0, failed = 0, dead = 0, lost = 0;
        foreach (var message in claimed)
        {
            // Cancellation is checked only between messages.
            ct.ThrowIfCancellationRequested();
            logger.LogDebug(OutboundSendLogEvents.MessageSelected, "Outbound message selected. OutboundMessageId={OutboundMessageId} AttemptNo={AttemptNo}", message.OutboundMessageId, message.AttemptNo);
            // A daily-entry message's source is checked again first: one not yet posted waits, one no
            // longer eligible is stored as a permanent failure without a provider call.
            string? refused = null;
            if (dailyEntries is not null && message.RoutingOperationCode == "DailyEntry")
            {
                DailyEntrySourceCheck check = await dailyEntries.CheckAsync(message.OutboundMessageId, ct).ConfigureAwait(false);
                // A deferred message is skipped entirely, so no attempt is opened for it.
                if (!check.Ready && check.Retry)
                {
                    if (await dailyEntries.DeferAsync(message, check.Reason ?? "DailyEntryNotReady", ct).ConfigureAwait(false)) retry++; else lost++;
                    continue;
                }
                // The reason is kept and the message continues to SendOneAsync; a missing reason
                // defaults to DailyEntryNotReady.
                if (!check.Ready) refused = check.Reason ?? "DailyEntryNotReady";
            }
            // A refused template message skips submission, so the standard path records its
            // refusal.
            if (message.PayloadKind == OutboundPayloadKind.Template && refused is null)
            {
                // Without a template sender (the Fake provider) the message is stored as failed,
                // rather than left leased to be reclaimed again and again.
                if (templates is null)
                {
                    logger.LogWarning(OutboundSendLogEvents.ProviderUnavailable, "No template sender is configured. OutboundMessageId={OutboundMessageId}", message.OutboundMessageId);
                    // Setting refused reuses the standard path to store a permanent failure.
                    refused = "NO_TEMPLATE_SENDER";
                }
                else
                {
                    var submitted = await templates.ExecuteAsync(message, ct).ConfigureAwait(false);
                    // NeedsAttention is folded into the failed total.
                    sent += submitted.Sent; failed += submitted.Failed + submitted.NeedsAttention; lost += submitted.LeaseLost;
                    continue;
                }
            }
            // Any stored state other than Sent, RetryScheduled or DeadLetter counts as failed;
            // null means the lease was lost before a result was stored.
            switch (await SendOneAsync(message, leaseDuration, refused, ct).ConfigureAwait(false))
            {
                case OutboundMessageState.Sent: sent++; break;
                case OutboundMessageState.RetryScheduled: retry++; break;
                case OutboundMessageState.DeadLetter: dead++; break;
                case null: lost++; break;
                default: failed++; break;
            }
        }
        var result = new DispatchBatchResult(claimed.Count, sent, retry, failed, dead, lost);
        logger.LogInformation(OutboundSendLogEvents.BatchCompleted, "Outbound batch completed. Result={Result}", result);
        return result;
    }

    /// <summary>
    /// Returns the state stored for the message, or null when its lease was lost.
    /// </summary>
    private async Task<OutboundMessageState?> SendOneAsync(ClaimedOutboundMessage message, TimeSpan lease, string? refused, CancellationToken ct)
    {
        // The attempt is opened before the refusal checks, so refused messages also get an
        // attempt, and its AttemptNo feeds the retry decision.
        var attempt = await queue.StartAttemptAsync(message, ct).ConfigureAwait(false);
        logger.LogDebug(OutboundSendLogEvents.AttemptStarted, "Send attempt started. OutboundMessageId={OutboundMessageId} AttemptNo={AttemptNo}", message.OutboundMessageId, attempt.AttemptNo);
        var watch = Stopwatch.StartNew();
        ProviderSendResult result;
        // Refusals and the transfer live-send switch are settled before routing, both as
        // PermanentFailure with no provider message id.
        if (refused is not null)
            result = new(false, ProviderResultClass.PermanentFailure, null, refused);
        else if (!options.TransferLiveSendEnabled && message.RoutingOperationCode is "TransferOutgoing" or "TransferDisbursed")
            result = new(false, ProviderResultClass.PermanentFailure, null, "TRANSFER_LIVE_SEND_DISABLED");
        else
        {
            // Same session precedence as template submission: preferred device, resolved session,
            // router, then the configured default.
            var session = message.PreferredSenderDeviceAddress ?? message.ResolvedProviderSessionId;
            // The router is asked only when the message carries no session. A resolved route is
            // snapshotted onto the message before use, and a failed snapshot is treated as a lost
            // lease.
            if (string.IsNullOrWhiteSpace(session) && router is not null)
            {
                var route = await router.ResolveAsync(new WhatsAppDeviceRouteRequest(message.RoutingOperationCode, message.RoutingBranchReference, message.RecipientType), ct).ConfigureAwait(false);
                if (route is not null)
                {
                    if (!await queue.SnapshotResolvedRouteAsync(message, route, ct).ConfigureAwait(false)) return LeaseLost(message);
                    session = route.ProviderSessionId;
                    logger.LogDebug(OutboundSendLogEvents.RouteResolved, "Device route resolved. OutboundMessageId={OutboundMessageId} DeviceRouteId={DeviceRouteId}", message.OutboundMessageId, route.DeviceRouteId);
                }
            }
            // The configured default is the last resort; with none, the attempt is classed
            // DeviceOffline and the retry policy decides what follows.
            if (string.IsNullOrWhiteSpace(session)) session = options.DefaultSessionId;
            if (string.IsNullOrWhiteSpace(session))
            {
                logger.LogWarning(OutboundSendLogEvents.RouteUnavailable, "No device route. OutboundMessageId={OutboundMessageId}", message.OutboundMessageId);
                result = new(false, ProviderResultClass.DeviceOffline, null, "NO_ACTIVE_DEVICE_ROUTE");
            }
            else
            {
                logger.LogDebug(OutboundSendLogEvents.ProviderSendStarted, "Provider send started. OutboundMessageId={OutboundMessageId}", message.OutboundMessageId);
                // The provider call runs under TemplateLeaseOperation together with lease renewal;
                // an incomplete run or a null value returns early, so no result is stored.
                var call = await TemplateLeaseOperation.RunAsync(lease, token => queue.RenewLeaseAsync(message, lease, token), token => SendSafelyAsync(message, session, token), ct).ConfigureAwait(false);
                if (!call.Completed || call.Value is null) return LeaseLost(message);
                result = call.Value;
            }
        }
        // The classification, the attempt number and the current time decide the next state and
        // its due time.
        var decision = RetryPolicyCalculator.Decide(result.Classification, attempt.AttemptNo, DateTime.UtcNow, options.RetryPolicy);
        // The elapsed time is cast to int, truncating to whole milliseconds.
        await queue.CompleteAttemptAsync(message, result, (int)watch.ElapsedMilliseconds, decision.NextState, decision.NextAvailableUtc, ct).ConfigureAwait(false);
        logger.LogInformation(OutboundSendLogEvents.AttemptCompleted, "Send attempt completed. OutboundMessageId={OutboundMessageId} AttemptNo={AttemptNo} State={State} ErrorCode={ErrorCode}", message.OutboundMessageId, attempt.AttemptNo, decision.NextState, result.ErrorCode);
        return decision.NextState;
    }

    /// <summary>
    /// Logs and returns null, which ExecuteAsync counts as lost.
    /// </summary>
    private OutboundMessageState? LeaseLost(ClaimedOutboundMessage message)
    {
        logger.LogWarning(OutboundSendLogEvents.LeaseLost, "Outbound lease lost. OutboundMessageId={OutboundMessageId}", message.OutboundMessageId);
        return null;
    }

    private async Task<ProviderSendResult> SendSafelyAsync(ClaimedOutboundMessage message, string session, CancellationToken ct)
    {
        // Only a cancellation of ct is rethrown; any other OperationCanceledException falls into
        // the general catch as transient.
        try { return await SendAsync(message, session, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // The provider classifies every gateway answer itself, so an exception means the send
            // never reached the gateway (e.g. no enabled provider account to take its address from):
            // it is retried like a transient failure. A request refused as invalid stays a failure.
            logger.LogWarning(OutboundSendLogEvents.ProviderCallFailed, ex, "Provider call failed. OutboundMessageId={OutboundMessageId}", message.OutboundMessageId);
            // The error code is the exception's type name, e.g. "HttpRequestException".
            return new(false, ex is ArgumentException ? ProviderResultClass.UnknownFailure : ProviderResultClass.TransientFailure, null, ex.GetType().Name);
        }
    }

    /// <summary>
    /// Text goes through the request-based sender when the provider has one; attachments need the
    /// extended sender, by DeliveryKind (ManualAttachmentKind): file, sticker or vCard.
    /// </summary>
    private Task<ProviderSendResult> SendAsync(ClaimedOutboundMessage message, string session, CancellationToken ct)
    {
        // Group recipients are normalized as group chat addresses; every other type as private.
        var kind = message.RecipientType == RecipientType.Group ? ProviderRecipientKind.Group : ProviderRecipientKind.Private;
        var recipient = ProviderChatAddress.Normalize(message.RecipientAddress, kind);
        // Ties the provider message back to the outbound id, e.g. id 42 gives "cyrilia:42".
        var reference = "cyrilia:" + message.OutboundMessageId.ToString(CultureInfo.InvariantCulture);
        var attachment = message.Attachment;
        // Providers with IWhatsAppProviderTextSender get the reference and reply-to id; the plain
        // SendTextAsync carries neither. A null text is sent as empty.
        if (attachment is null)
            return provider is IWhatsAppProviderTextSender texts
                ? texts.SendTextAsync(new ProviderTextSendRequest(session, kind, recipient, message.MessageText ?? string.Empty, reference, 0, message.ReplyToProviderMessageId), ct)
                : provider.SendTextAsync(session, recipient, message.MessageText ?? string.Empty, ct);
        // Without the extended sender no attachment can go out, so the message fails permanently
        // without a provider call.
        if (provider is not IWhatsAppProviderExtendedSender media)
            return Task.FromResult(new ProviderSendResult(false, ProviderResultClass.PermanentFailure, null, "UNSUPPORTED_BY_BELRITRA_CONTRACT"));
        // DeliveryKind is stored as a byte and compared with ManualAttachmentKind values.
        if (attachment.DeliveryKind == (byte)ManualAttachmentKind.VCard)
        {
            // A missing name, number or welcome message in the metadata is sent as an empty
            // string.
            var card = OutboundVCardMetadataCodec.Deserialize(attachment.MetadataText);
            return media.SendVCardAsync(new ProviderVCardSendRequest(session, recipient, card.Name ?? string.Empty, card.ContactNumber ?? string.Empty, card.WelcomeMessage ?? string.Empty), ct);
        }
        // The content goes as Base64 alongside the message text, reference and reply-to id.
        var file = new ProviderFileSendRequest(session, recipient, attachment.FileName, Convert.ToBase64String(attachment.Content), message.MessageText, null, reference, 0, message.ReplyToProviderMessageId);
        // Stickers reuse the file request; every other kind, including unknown values, is sent as
        // a file.
        return attachment.DeliveryKind == (byte)ManualAttachmentKind.Sticker ? media.SendStickerAsync(file, ct) : media.SendFileAsync(file, ct);
    }
}
