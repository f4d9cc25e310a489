/*
 * Immutable records carrying input to link an account with a group, then toggle or delete that
 * link by id and RowVersion.
 */
namespace Cyrilia.WhatsApp.Application.Accounts;

public sealed record LinkAccountGroupCommand(long NotificationAccountId, long WhatsAppGroupId, bool IsEnabled);

public sealed record UpdateAccountGroupLinkCommand(long AccountGroupLinkId, bool IsEnabled, byte[] RowVersion);

public sealed record DeleteAccountGroupLinkCommand(long AccountGroupLinkId, byte[] RowVersion);
