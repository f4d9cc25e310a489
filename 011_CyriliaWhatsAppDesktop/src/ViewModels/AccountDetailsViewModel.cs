using System;
using System.Collections.ObjectModel;
using System.Linq;
using Cyrilia.WhatsApp.Application.Accounts;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// Loaded details of one account: the editable profile, its phones, operations and group links,
/// and the forms that add new ones. Every write goes through the owning AccountsViewModel.
/// </summary>
public sealed class AccountDetailsViewModel
{
    public AccountDetailsViewModel(AccountDetails details, System.Collections.Generic.IReadOnlyList<WhatsAppGroupCatalogItem> groupCatalog, AccountsViewModel owner)
    {
        NotificationAccountId = details.NotificationAccountId;
        ExchangeAccountId = details.ExchangeAccountId;
        SourceIdentity = details.SourceIdentity;
        SourceSchema = details.SourceSchema;
        SourceAccountKey = details.SourceAccountKey;
        SourceReviewRequired = details.SourceReviewRequired;
        Account = new EditableNotificationAccountViewModel(details, owner.SaveAccountAsync);
        Phones = new(details.Phones.Select(owner.CreatePhoneRow));
        Operations = new(details.Operations.Select(owner.CreateOperationRow));
        Groups = new(details.Groups.Select(owner.CreateGroupRow));
        NewPhone = new NewAccountPhoneViewModel(owner.CreatePhoneAsync);
        NewOperation = new NewAccountOperationViewModel(
            AccountOperationCatalog.Supported.Where(code => details.Operations.All(item => !string.Equals(item.OperationCode, code, StringComparison.OrdinalIgnoreCase))).ToArray(),
            owner.CreateOperationAsync);
        NewGroupLink = new NewAccountGroupLinkViewModel(
            groupCatalog.Where(group => details.Groups.All(item => item.WhatsAppGroupId != group.WhatsAppGroupId)).ToArray(),
            owner.LinkGroupAsync);
    }

    public long NotificationAccountId { get; }
    public string ExchangeAccountId { get; }
    public string SourceIdentity { get; }
    public string SourceSchema { get; }
    public string SourceAccountKey { get; }
    public bool SourceReviewRequired { get; }
    public EditableNotificationAccountViewModel Account { get; }
    public ObservableCollection<EditableAccountPhoneViewModel> Phones { get; }
    public ObservableCollection<EditableAccountOperationViewModel> Operations { get; }
    public ObservableCollection<EditableAccountGroupViewModel> Groups { get; }
    public NewAccountPhoneViewModel NewPhone { get; }
    public NewAccountOperationViewModel NewOperation { get; }
    public NewAccountGroupLinkViewModel NewGroupLink { get; }
    public int EnabledPhoneCount => Phones.Count(row => row.IsEnabled);
    public int EnabledOperationCount => Operations.Count(row => row.IsEnabled);
    public int EnabledGroupCount => Groups.Count(row => row.LinkEnabled && row.GroupEnabled);
}
