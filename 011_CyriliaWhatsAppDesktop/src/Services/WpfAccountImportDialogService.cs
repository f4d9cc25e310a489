using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Presentation.Customers;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Microsoft.Extensions.Logging;

namespace Cyrilia.WhatsApp.Desktop.Services;

/// <summary>
/// Runs the account setup wizard over the Exchange catalog. ShowAsync is true when an account was
/// imported.
/// </summary>
public sealed class WpfAccountImportDialogService(
    IExchangeAccountCatalogReader catalog,
    IAccountImportStore imports,
    string operatorName,
    ILogger<AccountImportViewModel> logger,
    IOperationalAuthorizationPolicy authorization) : IAccountImportDialogService
{
    private IAccountReadStore? _reader;
    private IAccountManagementStore? _store;
    private Func<AccountSetupWriteGuard, AccountsViewModel>? _accounts;

    public IAccountLifecycleDialogService? LifecycleDialogs { get; set; }

    /// <summary>
    /// The factory builds the wizard's accounts model around the guarded store it is handed.
    /// </summary>
    public void ConfigureSetup(IAccountReadStore reader, IAccountManagementStore store, Func<AccountSetupWriteGuard, AccountsViewModel> accounts)
    {
        _reader = reader; _store = store; _accounts = accounts;
    }

    public Task<bool> ShowAsync()
    {
        if (_reader is null || _store is null || _accounts is null) return Task.FromResult(false);
        var source = new AccountImportViewModel(catalog, imports, operatorName, logger, authorization);
        var guard = new AccountSetupWriteGuard(_reader, _store);
        var window = new AccountSetupWindow(new AccountSetupPresentationModel(source, _reader, imports, _accounts(guard), guard));
        var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(candidate => candidate.IsActive);
        if (owner is not null) window.Owner = owner;
        window.ShowDialog();
        return Task.FromResult(source.ImportedAccountId is not null);
    }
}

/// <summary>
/// Used when no Exchange database is configured: the import explains why it is unavailable.
/// </summary>
public sealed class UnavailableAccountImportDialogService(IUserDialogService dialogs) : IAccountImportDialogService
{
    public Task<bool> ShowAsync()
    {
        dialogs.ShowWarning("استيراد الحسابات", "قاعدة بيانات Exchange غير مهيأة (CYRILIA_EXCHANGE_DB).");
        return Task.FromResult(false);
    }
}
