/*
 * Plain data for account work: a group-link row carrying both link and group enabled flags plus a
 * row version, a group catalog item, and byte enums in which alias members share the numeric
 * values of primary members.
 */
namespace Cyrilia.WhatsApp.Application.Accounts;

public sealed record AccountGroupItem(long AccountGroupLinkId, long WhatsAppGroupId, string ProviderGroupId, string GroupName, bool LinkEnabled, bool GroupEnabled, byte[] RowVersion);

public sealed record WhatsAppGroupCatalogItem(long WhatsAppGroupId, string ProviderGroupId, string GroupName, bool IsEnabled);

/// <summary>
/// Values are the Kind numbers of the lifecycle impact query; the later names are aliases.
/// </summary>
public enum AccountWorkKind : byte
{
    OutboundMessage = 0,
    DailyEntryGeneration = 1,
    AutoReplyRequest = 2,
    ScheduledJobExecution = 3,
    ScheduledJob = 4,
    /// <summary>
    /// Aliases are equal to their targets, so a switch cannot list both an alias and its target as
    /// separate cases.
    /// </summary>
    PendingMessage = OutboundMessage,
    ManualOutbound = OutboundMessage,
    PreparedDailyEntry = DailyEntryGeneration,
    Schedule = ScheduledJobExecution,
    SchedulerExecute = ScheduledJobExecution
}

public enum PendingWorkChoice : byte
{
    Keep = 0,
    CancelEligible = 1,
    Cancel = CancelEligible
}

public enum RelinkActivationChoice : byte
{
    Keep = 0,
    Disable = 1,
    Preserve = Keep
}
