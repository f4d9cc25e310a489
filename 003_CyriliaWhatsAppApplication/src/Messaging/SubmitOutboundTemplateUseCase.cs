/*
 * Takes a claimed template message through lease renewal, session selection, request validation,
 * recording the submission start, the provider call under a renewed lease, and recording its
 * result. The session comes from the first non-blank of the message's template session, preferred
 * sender device address and resolved provider session, then the optional router, then the
 * configured default, and it must parse as a non-empty GUID. When a store call returns false or
 * the provider call does not complete, the method stops and returns a result with only the sixth
 * count set; rejections set the fifth count. Submission must be recorded as started before the
 * provider is called, and the provider's answer is stored before being counted.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Domain.Messaging;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Messaging;

/// <summary>
/// Asynchronous provider acceptance is never treated as final customer delivery.
/// This use case submits the frozen template request to the provider under a
/// renewed lease, then records the returned result or rejects the message.
/// </summary>
public sealed class SubmitOutboundTemplateUseCase
{
    private readonly IOutboundTemplateQueueStore Queue;
    private readonly IOutboundQueueStore Outbound;
    private readonly IProviderTemplateClient Provider;
    private readonly TemplateExecutionOptions Options;
    private readonly IWhatsAppDeviceRouter? Router;

    public SubmitOutboundTemplateUseCase(IOutboundTemplateQueueStore templates, IOutboundQueueStore outbound, IProviderTemplateClient provider, TemplateExecutionOptions options, IWhatsAppDeviceRouter? router = null)
    { Queue = templates; Outbound = outbound; Provider = provider; Options=options; Router=router; }

    public async Task<TemplateDispatchResult> ExecuteAsync(ClaimedOutboundMessage message, CancellationToken ct)
    {
        if (message.PayloadKind != OutboundPayloadKind.Template) throw new ArgumentException("A template message is required.");
        // If the lease can no longer be renewed, nothing else is done with the message.
        if (!await Outbound.RenewLeaseAsync(message, Options.LeaseDuration, ct).ConfigureAwait(false)) return new TemplateDispatchResult(0,0,0,0,0,1);
        var session = message.TemplateSessionId ?? message.PreferredSenderDeviceAddress ?? message.ResolvedProviderSessionId;
        // The router is only consulted when none of the message's own session fields is set.
        if (string.IsNullOrWhiteSpace(session) && Router is not null)
        {
            var route = await Router.ResolveAsync(new WhatsAppDeviceRouteRequest(message.RoutingOperationCode, message.RoutingBranchReference, message.RecipientType), ct).ConfigureAwait(false);
            if (route is not null) session = route.ProviderSessionId;
        }
        if (string.IsNullOrWhiteSpace(session)) session = Options.DefaultSessionId;
        // Non-GUID or all-zero sessions, including router or default values, reject the message.
        if (!Guid.TryParse(session, out var sessionId) || sessionId == Guid.Empty)
            return await RejectAsync(message, "TEMPLATE_SESSION_REQUIRED", ct).ConfigureAwait(false);
        var payload = message.Template;
        // A template payload and a non-empty request key are required, and a message carrying an
        // attachment is refused.
        if (payload is null || message.TemplateRequestKey is not { } requestKey || requestKey == Guid.Empty || message.Attachment is not null)
            return await RejectAsync(message, "TEMPLATE_PAYLOAD_INVALID", ct).ConfigureAwait(false);

        FrozenTemplateSendRequest request;
        // Address normalization can throw ArgumentException, which becomes
        // TEMPLATE_RECIPIENT_INVALID; the session is written in hyphenated "D" form and the
        // request key as 32 hex digits after "cyrilia:".
        try
        {
            request = new FrozenTemplateSendRequest(sessionId.ToString("D"),
                ProviderChatAddress.Normalize(message.RecipientAddress, message.RecipientType == RecipientType.Group ? ProviderRecipientKind.Group : ProviderRecipientKind.Private),
                payload.TemplateName, payload.RevisionNumber, payload.Output, payload.VariablesJson,
                "cyrilia:" + requestKey.ToString("N"), message.ReplyToProviderMessageId);
        }
        catch (ArgumentException) { return await RejectAsync(message, "TEMPLATE_RECIPIENT_INVALID", ct).ConfigureAwait(false); }

        // If the store refuses to record the start, the provider is never called.
        if (!await Queue.StartSubmissionAsync(message, request, ct).ConfigureAwait(false)) return new TemplateDispatchResult(0,0,0,0,0,1);
        // The provider call runs alongside a callback that renews the lease for its duration.
        var providerCall = await TemplateLeaseOperation.RunAsync(Options.LeaseDuration, token => Outbound.RenewLeaseAsync(message, Options.LeaseDuration, token), token => SubmitSafely(Provider, request, token), ct).ConfigureAwait(false);
        if (!providerCall.Completed || providerCall.Value is null) return new TemplateDispatchResult(0,0,0,0,0,1);
        // A provider result the store refuses to record is not counted as a submission.
        if (!await Queue.CompleteSubmissionAsync(message, providerCall.Value, ct).ConfigureAwait(false)) return new TemplateDispatchResult(0,0,0,0,0,1);
        return SubmissionCount(providerCall.Value, request.TemplateRevision);
    }

    /// <summary>
    /// Accepted with a non-empty request id and the requested revision gives (1,1,0,0,0,0); a
    /// definitive rejection or HTTP 401/403 gives the fifth count; anything else gives the second
    /// count only, for example Accepted for revision 3 whose status reports revision 2.
    /// </summary>
    internal static TemplateDispatchResult SubmissionCount(TemplateSubmitResult result, int revision)
        => result.Kind == TemplateSubmitKind.Accepted && result.Status is { RequestId: var id, TemplateRevision: var rev } && id != Guid.Empty && rev == revision
            ? new(1,1,0,0,0,0)
            : TemplatePollSchedule.IsDefinitiveRejection(result) || result.HttpStatusCode is 401 or 403
                ? new(0,0,0,0,1,0)
                : new(0,1,0,0,0,0);

    /// <summary>
    /// Turns provider exceptions into results; cancellation is rethrown only when this token was
    /// cancelled, so any other OperationCanceledException falls to the final catch as a transport
    /// error. Authentication failures map to UnknownOutcome with 401, which SubmissionCount then
    /// counts as rejected.
    /// </summary>
    internal static async Task<TemplateSubmitResult> SubmitSafely(IProviderTemplateClient provider, FrozenTemplateSendRequest request, CancellationToken ct)
    {
        try { return await provider.SubmitAsync(request, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (ProviderAuthenticationException) { return new(TemplateSubmitKind.UnknownOutcome, null, 401, "PROVIDER_AUTH_REQUIRED", null); }
        catch (ArgumentException) { return new(TemplateSubmitKind.Rejected, null, 400, "TEMPLATE_PAYLOAD_INVALID", null); }
        catch (ProviderTemplateException ex) { return new(TemplateSubmitKind.UnknownOutcome, null, ex.HttpStatusCode, "PROVIDER_HTTP_ERROR", null); }
        catch { return new(TemplateSubmitKind.UnknownOutcome, null, null, "PROVIDER_TRANSPORT_ERROR", null); }
    }

    /// <summary>
    /// A successful rejection sets the fifth count; if the store refuses, only the sixth is set.
    /// </summary>
    private async Task<TemplateDispatchResult> RejectAsync(ClaimedOutboundMessage message, string code, CancellationToken ct)=>
        await Queue.RejectPreparationAsync(message, code, ct).ConfigureAwait(false) ? new(0,0,0,0,1,0) : new(0,0,0,0,0,1);
}
