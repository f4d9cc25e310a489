/*
 * Works through follow-up template requests claimed under a lease, either finishing a pending
 * submission or polling the provider for the request's status. Every row first has its lease
 * renewed, and each provider call runs inside TemplateLeaseOperation with a renewal callback, so
 * the work only counts when the lease is still held. Each row yields one TemplateDispatchResult,
 * and these are summed field by field into the batch total. Provider failures during polling
 * become failed status results rather than exceptions, so one bad row does not stop the batch.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Provider.Abstractions;
namespace Cyrilia.WhatsApp.Application.Messaging;
/// <summary>Owns follow-up submissions and status polling without taking the ordinary outbound claim.</summary>
public sealed class FollowUpOutboundTemplateRequestsUseCase(IOutboundTemplateQueueStore store, IProviderTemplateClient provider)
{
    public async Task<TemplateDispatchResult> ExecuteAsync(string owner, TimeSpan lease, int batch, CancellationToken ct)
    {
        var result=new TemplateDispatchResult(0,0,0,0,0,0);
        foreach(var row in await store.ClaimFollowUpAsync(owner,lease,batch,ct).ConfigureAwait(false)){
            ct.ThrowIfCancellationRequested();
            TemplateDispatchResult count;
            // If the renewal fails, the row is counted as lease lost and no provider call is made.
            if(!await store.RenewFollowUpLeaseAsync(row,lease,ct).ConfigureAwait(false))count=new TemplateDispatchResult(0,0,0,0,0,1);
            else if(row.Phase==TemplateRequestPhase.Submitting){
                var (renewed,submitted)=await TemplateLeaseOperation.RunAsync<TemplateSubmitResult>(lease,token=>store.RenewFollowUpLeaseAsync(row,lease,token),token=>SubmitOutboundTemplateUseCase.SubmitSafely(provider,row.Request,token),ct).ConfigureAwait(false);
                // CompleteSubmissionAsync takes a ClaimedOutboundMessage, so one is built here
                // with only the message id, lease token and expiry taken from the row; the other
                // fields are blank, zero or null.
                var message=new ClaimedOutboundMessage(row.OutboundMessageId,Cyrilia.WhatsApp.Domain.Messaging.RecipientType.PrivatePhone,"","",null,null,row.LeaseToken,row.LeaseExpiresUtc,0,null,"Manual",null,null,null,null,Cyrilia.WhatsApp.Domain.Messaging.OutboundPayloadKind.Standard,null,null,null);
                // A lost lease, a null submit result or a failed store completion all fall into
                // the lease-lost slot of the count.
                var completed=renewed&&submitted!=null&&await store.CompleteSubmissionAsync(message,submitted,ct).ConfigureAwait(false);
                count=completed?SubmitOutboundTemplateUseCase.SubmissionCount(submitted!,row.Request.TemplateRevision):new TemplateDispatchResult(0,0,0,0,0,1);
            }
            else{
                // A row without a RequestId is polled with Guid.Empty.
                var (renewed,status)=await TemplateLeaseOperation.RunAsync<TemplateStatusResult>(lease,token=>store.RenewFollowUpLeaseAsync(row,lease,token),token=>Poll(row.RequestId??Guid.Empty,token),ct).ConfigureAwait(false);
                if(!renewed||status==null)count=new TemplateDispatchResult(0,0,0,0,0,1);
                else{
                    // Backoff restarts at zero after a successful poll; otherwise it grows with
                    // the row's failure count plus one, and the provider's RetryAfter is also
                    // passed in.
                    var next=DateTime.UtcNow.Add(TemplatePollSchedule.Delay(status.Success?0:row.FailureCount+1,status.RetryAfter));
                    count=await store.CompleteFollowUpAsync(row,status,next,ct).ConfigureAwait(false)?TemplatePollSchedule.Count(TemplatePollSchedule.Classify(status,row.RequestId??Guid.Empty,row.Request.TemplateRevision)):new TemplateDispatchResult(0,0,0,0,0,1);
                }
            }
            // The result record is positional and immutable, so the running total is rebuilt by
            // adding each field.
            result=new(result.Submitted+count.Submitted,result.Waiting+count.Waiting,result.Sent+count.Sent,result.Failed+count.Failed,result.NeedsAttention+count.NeedsAttention,result.LeaseLost+count.LeaseLost);
        }
        return result;
    }
    /// <summary>
    /// Cancellation is rethrown only when this token asked for it. Authentication errors map to
    /// status 401 with PROVIDER_AUTH_REQUIRED, and any other exception maps to
    /// PROVIDER_TRANSPORT_ERROR.
    /// </summary>
    private async Task<TemplateStatusResult> Poll(Guid requestId, CancellationToken ct) { try{return await provider.GetStatusAsync(requestId,ct).ConfigureAwait(false);}catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}catch(ProviderAuthenticationException){return new(false,requestId,null,null,null,0,401,"PROVIDER_AUTH_REQUIRED",null);}catch{return new(false,requestId,null,null,null,0,null,"PROVIDER_TRANSPORT_ERROR",null);} }
}
