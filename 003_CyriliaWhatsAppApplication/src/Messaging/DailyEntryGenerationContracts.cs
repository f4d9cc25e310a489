/*
 * Immutable records carry what daily entry notice generation needs. A context holds the business
 * event, its JSON snapshot, its disposition, the target account and its destinations. A
 * destination ties a policy to one template version, with an optional binding, prepared payload or
 * local design. A plan pairs an id with a context.
 */
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Formatting;
using Cyrilia.WhatsApp.Application.Rendering;

namespace Cyrilia.WhatsApp.Application.Messaging;

public sealed record DailyEntryGenerationContext(
    long BusinessEventId,
    byte[] BusinessEventKey,
    string SnapshotPayload,
    DailyEntryGenerationDisposition Disposition,
    string Reason,
    long? NotificationAccountId,
    IReadOnlyList<DailyEntryGenerationDestination> Destinations,
    string CompanyName,
    Guid? PlanId = null,
    Guid? LeaseToken = null,
    AccountWorkStamp? WorkStamp = null,
    MoneyFormatOptions? FormatOptions = null);

public sealed record DailyEntryGenerationDestination(
    DailyEntryDestinationPolicy Policy,
    long MessageTemplateVersionId,
    string TemplateText,
    TemplateDeliveryBinding? Binding = null,
    PreparedTemplateDelivery? PreparedTemplate = null,
    ResolvedDocumentTemplate? LocalDesign = null,
    string? LocalLayoutVersion = null,
    string? RuleLabel = null);

public sealed record DailyEntryGenerationPlan(Guid Id, DailyEntryGenerationContext Context);
