using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.Messaging;

namespace Cyrilia.WhatsApp.Application.Scheduling;

public sealed record ScheduledExecutionSummary(
    long ScheduledJobExecutionId,
    long ScheduledJobId,
    ScheduledExecutionState State,
    DateTime DueUtc,
    DateTime? StartedUtc,
    DateTime? CompletedUtc,
    int AttemptCount,
    int OutboundCount,
    string? ErrorCode,
    string? ErrorText,
    string? SkippedReason);

public sealed record ClaimedScheduledExecution(
    long ScheduledJobExecutionId,
    ScheduledJobRecord Job,
    DateTime DueUtc,
    BusinessDate BusinessDate,
    Guid LeaseToken,
    int AttemptNo)
{
    /// <summary>
    /// Not a constructor parameter and has no initializer, so it stays null unless an object
    /// initializer sets it.
    /// </summary>
    public IReadOnlyList<AccountWorkStamp> AccountBindings { get; init; }
}

public sealed record ScheduledOutboundAttachment(
    string FileName,
    string ContentType,
    byte[] Content,
    byte DeliveryKind = 0,
    string? MetadataText = null,
    long? DocumentTemplateVersionId = null);

/// <summary>
/// Attachment must always be passed, even as null; Template may be left out and is then null.
/// </summary>
public sealed record ScheduledTaskContent(
    string MessageText,
    ScheduledOutboundAttachment? Attachment,
    PreparedTemplateDelivery? Template = null);
