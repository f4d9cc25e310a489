/*
 * Submits one claimed template message to the provider and returns a six-count
 * TemplateDispatchResult. It renews the lease and resolves a sender session GUID, then builds the
 * request and records its start in the template store. The provider is called alongside lease
 * renewal, and the outcome is stored. A lost lease, a refused store write or an incomplete call
 * yields only the sixth count; preparation errors go through RejectPreparationAsync.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Domain.Messaging;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Messaging;

public sealed class SubmitOutboundTemplateUseCase
{
    private IOutboundTemplateQueueStore templates;
    private IOutboundQueueStore outbound;
    private IProviderTemplateClient provider;
    private TemplateExecutionOptions options;
    private IWhatsAppDeviceRouter? router;
    public SubmitOutboundTemplateUseCase(
        IOutboundTemplateQueueStore templates,
        IOutboundQueueStore outbound,
        IProviderTemplateClient provider,
        TemplateExecutionOptions options,
        IWhatsAppDeviceRouter? router = null)
    {
        this.templates = templates;
        this.outbound = outbound;
        this.provider = provider;
        this.options = options;
        this.router = router;
    }

    public async Task<TemplateDispatchResult> ExecuteAsync(
        ClaimedOutboundMessage message,
        CancellationToken ct)
    {
        if (message.PayloadKind != OutboundPayloadKind.Template) throw new ArgumentException("A template message is required.");
        // The lease is renewed before any work, so a message whose renewal fails is dropped with
        // the sixth count.
        if (!await outbound.RenewLeaseAsync(message, options.LeaseDuration,ct).ConfigureAwait(false))
            return new(0,0,0,0,0,1);

        // The session comes first from the explicit template session, then the preferred sender
        // device address, then the resolved provider session. The router and then the configured
        // default are used only if all of these are blank.
        var session = message.TemplateSessionId
            ?? message.PreferredSenderDeviceAddress
            ?? message.ResolvedProviderSessionId;
        if (string.IsNullOrWhiteSpace(session) && router is not null)
        {
            var route = await router.ResolveAsync(new WhatsAppDeviceRouteRequest(message.RoutingOperationCode,
                message.RoutingBranchReference,message.RecipientType),ct).ConfigureAwait(false);
            if (route is not null) session = route.ProviderSessionId;
        }
        if (string.IsNullOrWhiteSpace(session)) session = options.DefaultSessionId;
        // Whichever source supplied the value, it must parse as a non-empty GUID, or the message
        // is rejected.
        if (!Guid.TryParse(session,out var sessionId) ||
            sessionId == Guid.Empty)
            return await RejectPreparationAsync(message,"TEMPLATE_SESSION_REQUIRED",ct).ConfigureAwait(false);

        var item = message.Template;
        // A template message needs template details and a non-empty request key, and it must not
        // carry an attachment.
        if (item is null || message.TemplateRequestKey is not { } requestKey ||
            requestKey == Guid.Empty || message.Attachment is not null)
            return await RejectPreparationAsync(message,"TEMPLATE_PAYLOAD_INVALID",ct).ConfigureAwait(false);

        FrozenTemplateSendRequest request;
        try
        {
            // The client reference is "cyrilia:" plus the request key as 32 hex digits without
            // hyphens, so a retry of the same message reuses the same reference.
            request = new(
                sessionId.ToString("D"),ProviderChatAddress.Normalize(
                    message.RecipientAddress,
                    message.RecipientType == RecipientType.GroupChat
                    ? ProviderRecipientKind.GroupChatId
                    : ProviderRecipientKind.PhoneNumber),item.TemplateName,
                item.RevisionNumber,item.Output,item.VariablesJson,
                $"cyrilia:{requestKey:N}",message.ReplyToProviderMessageId);
        }
        catch (ArgumentException)
        {
            // An ArgumentException from normalization or from building the request is reported as
            // an invalid recipient.
            return await RejectPreparationAsync(message,"TEMPLATE_RECIPIENT_INVALID",ct).ConfigureAwait(false);
        }
        // The request is persisted before the provider call; if the store refuses, no call is
        // made.
        if (!await templates.StartSubmissionAsync(message,request,ct).ConfigureAwait(false))
            return new(0,0,0,0,0,1);

        // The submission runs through TemplateLeaseOperation together with a lease-renewal
        // callback; an incomplete run or a missing value skips recording.
        var call = await TemplateLeaseOperation.RunAsync<TemplateSubmitResult>(
            options.LeaseDuration,
            token => outbound.RenewLeaseAsync(message,options.LeaseDuration,token),
            token => SubmitSafely(provider,request,token),ct).ConfigureAwait(false);
        if (!call.Completed || call.Value is null)
            return new(0,0,0,0,0,1);

        if (!await templates.CompleteSubmissionAsync(message,call.Value,ct).ConfigureAwait(false))
            return new(0,0,0,0,0,1);
        return SubmissionCount(call.Value,request.TemplateRevision);
    }

    /// <summary>
    /// Returns the fifth count if the store records the rejection, and the sixth if it refuses.
    /// </summary>
    private async Task<TemplateDispatchResult> RejectPreparationAsync(
        ClaimedOutboundMessage message,string code,CancellationToken ct)
    {
        return await templates.RejectPreparationAsync(
            message,code,ct).ConfigureAwait(false) ? new(0,0,0,0,1,0) : new(0,0,0,0,0,1);
    }

    /// <summary>
    /// An Accepted result with a non-empty request id and the same revision that was sent gives the
    /// first two counts. An Accepted result echoing another revision falls through. Definitive
    /// rejections and HTTP 401 or 403 give the fifth count, and anything else gives only the
    /// second.
    /// </summary>
    internal static TemplateDispatchResult SubmissionCount(
        TemplateSubmitResult result,int revision)
    {
        if (result.Kind == TemplateSubmitKind.Accepted &&
            result.Status is { RequestId:{} id,TemplateRevision:var returned} && id != Guid.Empty && returned == revision)
            return new(1,1,0,0,0,0);
        var rejected = TemplatePollSchedule.IsDefinitiveRejection(result) ||
            result.HttpStatusCode is 401 or 403;
        return rejected ? new(0,0,0,0,1,0) : new(0,1,0,0,0,0);
    }

    /// <summary>
    /// Provider exceptions become results. Cancellation is rethrown only when this token was
    /// cancelled, so any other OperationCanceledException becomes an uncertain transport error. An
    /// authentication failure becomes Uncertain with status 401, which SubmissionCount then counts
    /// as a rejection.
    /// </summary>
    internal static async Task<TemplateSubmitResult> SubmitSafely(
        IProviderTemplateClient provider,FrozenTemplateSendRequest request,CancellationToken ct)
    {
        try { return await provider.SubmitAsync(request,ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (ProviderAuthenticationException)
        { return new(TemplateSubmitKind.Uncertain,null,401,"PROVIDER_AUTH_REQUIRED"); }
        catch (ArgumentException)
        { return new(TemplateSubmitKind.Rejected,null,400,"TEMPLATE_PAYLOAD_INVALID"); }
        catch (ProviderTemplateException ex)
        { return new(TemplateSubmitKind.Uncertain,null,ex.HttpStatusCode,"PROVIDER_HTTP_ERROR"); }
        catch
        { return new(TemplateSubmitKind.Uncertain,null,null,"PROVIDER_TRANSPORT_ERROR"); }
    }
}
