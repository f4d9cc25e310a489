/*
 * Immutable records for requesting one page of a group's accounts and for describing each returned
 * account together with its group link.
 */
using Cyrilia.WhatsApp.Application.Accounts;
namespace Cyrilia.WhatsApp.Application.Groups;

/// <summary>
/// Page size defaults to 100; the other optional values default to null.
/// </summary>
public sealed record GroupAccountPageRequest(
    long WhatsAppGroupId,
    int PageSize = 100,
    long? BeforeAccountGroupLinkId = null,
    string? Search = null,
    long? NotificationAccountId = null);

public sealed record GroupAccountLinkItem(
    long NotificationAccountId,
    string AccountNumber,
    string? AccountName,
    bool AccountEnabled,
    bool SourceReviewRequired,
    AccountGroupItem Link);
