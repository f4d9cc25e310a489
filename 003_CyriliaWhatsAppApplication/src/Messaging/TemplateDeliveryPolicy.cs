/*
 * Maps a template status result to a delivery disposition. Transport or identity problems are sent
 * to NeedsAttention first. An enqueued message with a non-empty id is judged by its numeric
 * delivery status; otherwise the preparation stage decides.
 */
using Cyrilia.WhatsApp.Provider.Abstractions;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Messaging;

public static class TemplateDeliveryPolicy
{
    public static TemplateDeliveryDisposition Classify(TemplateStatusResult status)
    {
        Guard.NotNull(status,nameof(status));
        // Any HTTP code other than 200 fails this check, including a null code.
        if(!status.Success || status.RequestId==Guid.Empty || status.TemplateRevision<1 || status.HttpStatusCode is not 200)
            return TemplateDeliveryDisposition.NeedsAttention;
        if(status.PreparationStatus=="Enqueued" && status.OutgoingMessageId is {} id && id!=Guid.Empty)
            return status.DeliveryStatus switch{ null or 0 or 1=>TemplateDeliveryDisposition.Waiting,2=>TemplateDeliveryDisposition.Sent,3=>TemplateDeliveryDisposition.Failed,_=>TemplateDeliveryDisposition.NeedsAttention };
        // Delivery data without a valid enqueued message is inconsistent. For example,
        // DeliveryStatus 2 while Preparing yields NeedsAttention rather than Sent.
        if(status.DeliveryStatus is not null || status.OutgoingMessageId is not null) return TemplateDeliveryDisposition.NeedsAttention;
        return status.PreparationStatus switch
        {
            "PendingPreparation" or "Preparing" or "Prepared" => TemplateDeliveryDisposition.Waiting,
            "PreparationFailed" or "EnqueueFailed" or "Expired" => TemplateDeliveryDisposition.Failed,
            _ => TemplateDeliveryDisposition.NeedsAttention
        };
    }
}
