/*
 * Immutable summary of one notification account for lists: identifiers, flags, enabled counts and
 * last send time.
 */
namespace Cyrilia.WhatsApp.Application.Accounts;

public sealed record AccountListItem(
    long NotificationAccountId,
    string? ExchangeAccountId,
    string SourceSchema,
    string AccountNumber,
    string? AccountName,
    bool IsEnabled,
    bool AutoReplyEnabled,
    int EnabledPhoneCount,
    int EnabledGroupCount,
    int EnabledOperationCount,
    DateTime? LastSentUtc)
{
    /// <summary>
    /// These init-only extras stay null or false unless set in an object initializer.
    /// </summary>
    public DateTime? DeletedUtc { get; init; }

    public byte[]? RowVersion { get; init; }

    public bool SourceReviewRequired { get; init; }
}
