/*
 * Immutable positional records carry the input for updating groups and members, adding a member
 * and syncing a provider group, plus the counts a sync reports.
 */
namespace Cyrilia.WhatsApp.Application.Groups;

/// <summary>
/// Record equality compares the RowVersion array by reference, not by its contents.
/// </summary>
public sealed record UpdateWhatsAppGroupCommand(long WhatsAppGroupId, string GroupName, bool IsEnabled, byte AutoReplyPolicy, byte[] RowVersion);
public sealed record SyncProviderGroupCommand(string ProviderGroupId, string GroupName);
public sealed record ProviderGroupSyncResult(bool Succeeded, int Total, int Added, int Updated, int Unchanged, string ErrorCode);
public sealed record AddGroupMemberCommand(long WhatsAppGroupId, string OriginalPhone, string NormalizedPhone, bool IsEnabled);
public sealed record UpdateGroupMemberCommand(long GroupAutoReplyMemberId, bool IsEnabled, byte[] RowVersion);
