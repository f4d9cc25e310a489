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
    /// <summary>
    /// The text is empty when a prepared template exists or the content mode is FileOnly.
    /// </summary>
    public static string MessageText(DailyEntryGenerationContext context,DailyEntryGenerationDestination destination)=>destination.PreparedTemplate==null&&destination.Policy.ContentMode!=TransferDeliveryContentMode.FileOnly?TemplateFormatter.RenderFrozenDailyEntry(destination.TemplateText,context.SnapshotPayload,destination.Policy.ShowBalance,context.CompanyName,context.FormatOptions):"";

    /// <summary>
    /// Every segment, including the fixed "daily-plan-v1" and "text" tags, feeds the hash. Changing
    /// any of them yields keys that no longer match stored ones.
    /// </summary>
    public static byte[] CreateFrozenMessageKey(byte[]eventKey,Guid planId,RecipientType type,string address)=>CryptoCompat.Sha256(Encoding.UTF8.GetBytes(HexCompat.ToUpperHex(eventKey)+"|daily-plan-v1|"+planId.ToString("N")+"|"+((byte)type).ToString()+"|"+address+"|text"));
    public static byte[] CreateMessageKey(byte[] businessEventKey, RecipientType recipientType, string recipient, long templateVersionId)
    {
        // The event key is written as upper hex and the recipient type as its byte value.
        // Including the template version gives each version its own key.
        var normalized = $"{HexCompat.ToUpperHex(businessEventKey)}|{((byte)recipientType)}|{recipient}|{templateVersionId}";
        return CryptoCompat.Sha256(Encoding.UTF8.GetBytes(normalized));
    }
}
