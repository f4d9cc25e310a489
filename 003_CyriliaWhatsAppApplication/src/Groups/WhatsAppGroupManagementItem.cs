/*
 * Positional record holding one WhatsApp group's settings, counts, update time and row version.
 */
namespace Cyrilia.WhatsApp.Application.Groups;

/// <summary>
/// Record equality compares RowVersion by array reference, not by byte contents.
/// </summary>
public sealed record WhatsAppGroupManagementItem(
    long WhatsAppGroupId,
    string ProviderGroupId,
    string GroupName,
    bool IsEnabled,
    byte AutoReplyPolicy,
    int LinkedAccountCount,
    int MemberCount,
    DateTime UpdatedUtc,
    byte[] RowVersion);
