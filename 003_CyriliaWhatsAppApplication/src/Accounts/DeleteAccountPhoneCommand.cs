/*
 * Immutable request naming one account phone to delete, with an optional row version.
 */
namespace Cyrilia.WhatsApp.Application.Accounts;

public sealed record DeleteAccountPhoneCommand(long AccountPhoneId, byte[]? RowVersion);
