/*
 * Byte enums for daily-entry and transfer workflows: direction, generation outcome, overlap
 * preference, rule scope, delivery destination, delivery method and content mode. In each of
 * these, the default value 0 is the first member, such as Any, Generate or PrivateOnly.
 */
namespace Cyrilia.WhatsApp.Application.Messaging;

public enum DailyEntryDirection : byte
{
    Any = 0,
    Positive = 1,
    Negative = 2
}

public enum DailyEntryGenerationDisposition : byte
{
    Generate = 0,
    Skip = 1,
    Blocked = 2
}

public enum DailyEntryOverlapPreference : byte
{
    Both = 0,
    DailyEntryOnly = 1,
    TransferOnly = 2
}

public enum DailyEntryRuleScope : byte
{
    General = 0,
    Account = 1,
    GroupLink = 2
}

public enum DeliveryDestinationPolicy : byte
{
    PrivateOnly = 0,
    GroupOnly = 1,
    PrivateAndGroup = 2
}

public enum DocumentDeliveryMethod : byte
{
    LocalGeneration = 0,
    BelritraTemplate = 1
}

public enum TransferDeliveryContentMode : byte
{
    TextAndFile = 0,
    FileOnly = 1,
    TextOnly = 2
}

public enum TransferGenerationDisposition : byte
{
    Generate = 0,
    Skip = 1,
    Blocked = 2
}

/// <summary>
/// Starts at 1, so 0 is not a template kind.
/// </summary>
public enum TransferTemplateKind : byte
{
    Outgoing = 1,
    Disbursed = 2
}
