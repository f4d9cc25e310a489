/*
 * Shows the lifecycle dialog for one account id; the result may be null.
 */
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Accounts;

namespace Cyrilia.WhatsApp.Desktop.Services;

public interface IAccountLifecycleDialogService
{
    Task<AccountLifecycleResult?> ShowAsync(long accountId);
}
