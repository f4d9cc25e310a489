/*
 * Immutable record types carry account administration data: full account details, one impact entry
 * per work item, a document review entry, and a search request with page size and optional search
 * text.
 */
using System;
using System.Collections.Generic;
namespace Cyrilia.WhatsApp.Application.Accounts;
/// <summary>
/// DeletedOperations defaults to an empty array rather than null. SourceReviewRequired stays false
/// and BindingRevision stays 0 unless they are set.
/// </summary>
public sealed record AccountDetails(long NotificationAccountId, string ExchangeAccountId, string SourceIdentity, string SourceSchema, string SourceAccountKey, string AccountNumber, string AccountName, bool IsEnabled, bool AutoReplyEnabled, DateTime CreatedUtc, byte[] RowVersion, IReadOnlyList<AccountPhoneItem> Phones, IReadOnlyList<AccountOperationItem> Operations, IReadOnlyList<AccountGroupItem> Groups, long BindingRevision = 0) { public bool SourceReviewRequired { get; init; } public IReadOnlyList<AccountOperationItem> DeletedOperations { get; init; } = Array.Empty<AccountOperationItem>(); }
public sealed record AccountImpactItem(AccountWorkKind Kind, long WorkId, int State, bool CanCancel, bool ProviderOutstanding, bool HasActiveLease, bool RequiresReview) { public string? FrozenRecipient { get; init; } }
/// <summary>
/// IsValid starts as true unless an initializer sets it false.
/// </summary>
public sealed record AccountDocumentReviewItem(string Name, bool IsEnabled, byte? Direction) { public bool IsValid { get; init; } = true; }
public sealed record ExchangeAccountSearchRequest(int PageSize, string? Search = null);
