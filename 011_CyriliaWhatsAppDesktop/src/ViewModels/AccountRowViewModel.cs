using System;
using Cyrilia.WhatsApp.Application.Accounts;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// One row of the accounts list. RowVersion starts as the list item's and may be replaced by an
/// initializer with the version read from the details.
/// </summary>
public sealed class AccountRowViewModel(AccountListItem item)
{
    public AccountListItem Item { get; } = item;
    public long NotificationAccountId => Item.NotificationAccountId;
    public string AccountNumber => Item.AccountNumber;
    public string? AccountName => Item.AccountName;
    public bool IsEnabled => Item.IsEnabled;
    public int EnabledPhoneCount => Item.EnabledPhoneCount;
    public int EnabledGroupCount => Item.EnabledGroupCount;
    public int EnabledOperationCount => Item.EnabledOperationCount;
    public DateTime? LastSentUtc => Item.LastSentUtc;
    public bool IsDeleted => Item.DeletedUtc is not null;
    public byte[]? RowVersion { get; init; } = item.RowVersion;
}
