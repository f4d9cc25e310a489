/*
 * Immutable command holding a long member id and a row-version byte array.
 */
namespace Cyrilia.WhatsApp.Application.Groups;

/// <summary>
/// Record equality compares RowVersion by array reference, not by its bytes.
/// </summary>
public sealed record DeleteGroupMemberCommand(long GroupAutoReplyMemberId, byte[] RowVersion);
