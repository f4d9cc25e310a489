/*
 * Turns pending daily-entry business events into outbound message drafts, one for each destination
 * of an event. Events set to Skip are marked generated at once. Events that are blocked, have no
 * notification account, or fail the optional source verifier are counted by reason and left
 * pending. Each other destination gets a deterministic message key and its text, plus a rendered
 * attachment when a file is needed. The store inserts the draft only when it is new. The result
 * reports counts for processed, inserted, duplicate, skipped and blocked items, plus a tally per
 * block reason.
 */
using System.Text;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Application.Messaging;

public sealed record GenerateDailyEntryMessagesResult(int EventsProcessed,int MessagesInserted,int DuplicateMessagesIgnored,int EventsSkipped,int EventsBlocked,IReadOnlyDictionary<string,int> BlockedReasons);

public sealed class GenerateDailyEntryMessagesUseCase(IDailyEntryMessageStore store,IDailyEntrySourceVerifier? sourceVerifier=null,RenderDailyEntryAttachmentsUseCase? attachments=null)
{
    public async Task<GenerateDailyEntryMessagesResult> ExecuteAsync(int batchSize,CancellationToken cancellationToken)
    {
        var contexts=await store.LoadPendingAsync(batchSize,cancellationToken).ConfigureAwait(false);
        int processed=0,inserted=0,duplicates=0,skipped=0,blocked=0;
        var reasons=new Dictionary<string,int>(StringComparer.Ordinal);
        // Raises the blocked total and the count for this reason, so the BlockedReasons counts add
        // up to EventsBlocked.
        void Block(string reason){blocked++;reasons[reason]=reasons.GetValueOrDefault(reason)+1;}
        foreach(var context in contexts)
        {
            cancellationToken.ThrowIfCancellationRequested();processed++;
            // Skipped events are marked so they are not loaded again; blocked ones stay pending.
            if(context.Disposition==DailyEntryGenerationDisposition.Skip){skipped++;await store.MarkEventGeneratedAsync(context.BusinessEventId,cancellationToken).ConfigureAwait(false);continue;}
            // An empty or whitespace reason is recorded as DailyEntryBlocked.
            if(context.Disposition==DailyEntryGenerationDisposition.Blocked||context.NotificationAccountId is not long accountId){Block(string.IsNullOrWhiteSpace(context.Reason)?"DailyEntryBlocked":context.Reason);continue;}
            if(sourceVerifier is not null)
            {
                var check=await sourceVerifier.VerifySnapshotAsync(context.SnapshotPayload,cancellationToken).ConfigureAwait(false);
                if(!check.Ready){Block(check.Reason??"DailyEntrySourceNotReady");continue;}
            }
            foreach(var destination in context.Destinations)
            {
                var policy=destination.Policy;
                // A file is needed only when there is no prepared template and the content mode is
                // not TextOnly.
                bool needsFile=destination.PreparedTemplate==null&&policy.ContentMode!=TransferDeliveryContentMode.TextOnly;
                // This block skips only this destination; the event is still marked generated
                // after the loop, and the blocked count grows once per destination here.
                if(needsFile&&attachments==null){Block("DailyEntryRendererUnavailable");continue;}
                // With a plan id, the frozen key leaves out the template version, so changing the
                // version does not create a second message for the same plan and recipient.
                var key=context.PlanId is Guid planId?CreateFrozenMessageKey(context.BusinessEventKey,planId,policy.RecipientType,policy.RecipientAddress):CreateMessageKey(context.BusinessEventKey,policy.RecipientType,policy.RecipientAddress,destination.MessageTemplateVersionId);
                var attachment=needsFile?await attachments!.ExecuteAsync(context,destination,cancellationToken).ConfigureAwait(false):null;
                var draft=new OutboundMessageDraft(context.BusinessEventId,accountId,destination.MessageTemplateVersionId,policy.RecipientType,policy.RecipientAddress,MessageText(context,destination),key,destination.PreparedTemplate,attachment);
                // A false return from the store is counted as a duplicate, not as an error.
                if(await store.InsertIfNewAsync(draft,cancellationToken).ConfigureAwait(false))inserted++;else duplicates++;
            }
            await store.MarkEventGeneratedAsync(context.BusinessEventId,cancellationToken).ConfigureAwait(false);
        }
        return new(processed,inserted,duplicates,skipped,blocked,reasons);
    }

    /// <summary>
    /// Returns an empty string when a prepared template exists or the mode is FileOnly.
    /// </summary>
    public static string MessageText(DailyEntryGenerationContext context,DailyEntryGenerationDestination destination)=>destination.PreparedTemplate==null&&destination.Policy.ContentMode!=TransferDeliveryContentMode.FileOnly?TemplateFormatter.RenderFrozenDailyEntry(destination.TemplateText,context.SnapshotPayload,destination.Policy.ShowBalance,context.CompanyName,context.FormatOptions):"";

    /// <summary>
    /// The recipient type is written as its byte value in decimal, and the plan id in N format (32
    /// hex digits, no hyphens); the joined string is UTF-8 encoded and hashed with SHA-256.
    /// </summary>
    public static byte[] CreateFrozenMessageKey(byte[]eventKey,Guid planId,RecipientType type,string address)=>CryptoCompat.Sha256(Encoding.UTF8.GetBytes(HexCompat.ToUpperHex(eventKey)+"|daily-plan-v1|"+planId.ToString("N")+"|"+((byte)type).ToString()+"|"+address+"|text"));
    public static byte[] CreateMessageKey(byte[] businessEventKey, RecipientType recipientType, string recipient, long templateVersionId)
    {
        // For example, event key bytes {0xAB,0x01}, recipient type byte 2, recipient "x" and
        // version 7 give "AB01|2|x|7".
        var normalized = $"{HexCompat.ToUpperHex(businessEventKey)}|{((byte)recipientType)}|{recipient}|{templateVersionId}";
        return CryptoCompat.Sha256(Encoding.UTF8.GetBytes(normalized));
    }
}
