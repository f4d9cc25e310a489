/*
 * Declares the group catalog operations. Reads cover the group list and one group's details.
 * Provider synchronization comes in bulk and single forms, and group and member mutations each
 * take their own command type.
 */
using Cyrilia.WhatsApp.Application.Groups;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>
/// Local application catalog for provider groups. Implementations must reject stale versions and secret-bearing
/// extension names/documents before any writable SQL transaction.
/// </summary>
public interface IGroupManagementStore
{
    Task<IReadOnlyList<WhatsAppGroupManagementItem>> ReadGroupsAsync(CancellationToken cancellationToken);

    Task<WhatsAppGroupDetails> ReadDetailsAsync(
        long whatsAppGroupId,
        CancellationToken cancellationToken);

    /// <summary>
    /// The bulk variant returns one aggregate ProviderGroupSyncResult for the whole list, unlike
    /// SyncProviderGroupAsync, which returns a GroupMutationResult per command.
    /// </summary>
    Task<ProviderGroupSyncResult> SyncProviderGroupsAsync(
        IReadOnlyList<SyncProviderGroupCommand> groups,
        CancellationToken cancellationToken);

    Task<GroupMutationResult> SyncProviderGroupAsync(
        SyncProviderGroupCommand command,
        CancellationToken cancellationToken);

    Task<GroupMutationResult> UpdateGroupAsync(
        UpdateWhatsAppGroupCommand command,
        CancellationToken cancellationToken);

    /// <summary>
    /// Adding, updating and deleting members each take a distinct command type, and all three share
    /// the GroupMutationResult shape used by group updates.
    /// </summary>
    Task<GroupMutationResult> AddMemberAsync(
        AddGroupMemberCommand command,
        CancellationToken cancellationToken);

    Task<GroupMutationResult> UpdateMemberAsync(
        UpdateGroupMemberCommand command,
        CancellationToken cancellationToken);

    Task<GroupMutationResult> DeleteMemberAsync(
        DeleteGroupMemberCommand command,
        CancellationToken cancellationToken);
}
