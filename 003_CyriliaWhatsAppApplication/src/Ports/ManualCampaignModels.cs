/*
 * Records for queuing a manual outbound campaign. The command may carry text, an attachment and a
 * prepared template, which defaults to null. The result reports the campaign id, how many messages
 * were inserted and whether the request was a replay.
 */
using Cyrilia.WhatsApp.Application.Messaging;

namespace Cyrilia.WhatsApp.Application.Ports;

public sealed record EnqueueManualCampaignCommand(
    Guid RequestId,
    string DisplayName,
    string OperatorName,
    string SenderDeviceAddress,
    string? MessageText,
    IReadOnlyList<ManualOutboundTarget> Targets,
    ManualOutboundAttachment? Attachment,
    PreparedTemplateDelivery? Template = null);

public sealed record ManualOutboundAttachment(
    ManualAttachmentKind Kind,
    string FileName,
    string ContentType,
    byte[] Content,
    string? VCardName = null,
    string? VCardContactNumber = null,
    string? VCardWelcomeMessage = null);

public sealed record EnqueueManualCampaignResult(long OutboundCampaignId, int InsertedMessages, bool WasReplay);
