using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Provider;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Presentation.Provider;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Services;

/// <summary>
/// Signs the operator in again to the provider account's URL through the shared login use case.
/// </summary>
public sealed class ProviderSignInDialog(
    ProviderLoginUseCase loginUseCase,
    string operatorName,
    IOperationalAuthorizationPolicy authorization,
    IUserDialogService dialogs) : IProviderSignInDialog
{
    public Task<bool> ShowAsync(ProviderManagementSnapshot account, CancellationToken cancellationToken)
    {
        var model = new LoginViewModel(loginUseCase, account.BaseUrl, dialogs: dialogs) { UserName = operatorName };
        var window = new ProviderSignInWindow(model, authorization, cancellationToken)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        return Task.FromResult(window.ShowDialog() == true);
    }
}
