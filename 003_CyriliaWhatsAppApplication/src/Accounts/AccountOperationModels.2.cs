
/*
 * Immutable positional records that carry an account operation request, document and template
 * review settings, an account page query and a phone entry.
 */
namespace Cyrilia.WhatsApp.Application.Accounts;

/// <summary>
/// Only the target id and its expected row version are nullable. Every other field must be
/// supplied.
/// </summary>
public sealed record AccountOperationRequest(
    Guid RequestId,
    AccountOperationAction Action,
    long OperationId,
    byte[] ExpectedRowVersion,
    long? TargetAccountId,
    byte[]? ExpectedTargetRowVersion,
    PendingWorkChoice PendingChoice,
    string OperatorName,
    string Reason);

public sealed record AccountOperationReviewSettings(
    bool AllDocuments,
    IReadOnlyList<AccountDocumentReviewItem> Documents,
    IReadOnlyList<AccountTemplateReviewItem> Templates);

/// <summary>
/// Optional parameters default to null, except Visibility, which defaults to Active.
/// </summary>
public sealed record AccountPageRequest(
    int PageSize,
    long? BeforeNotificationAccountId = null,
    string? Search = null,
    bool? IsEnabled = null,
    AccountVisibility Visibility = AccountVisibility.Active,
    long? NotificationAccountId = null);

/// <summary>
/// Record equality compares the RowVersion array by reference, not by its bytes.
/// </summary>
public sealed record AccountPhoneItem(
    long AccountPhoneId,
    string OriginalPhone,
    string NormalizedPhone,
    bool IsPrimary,
    bool IsEnabled,
    bool IsSelected,
    byte[] RowVersion);
