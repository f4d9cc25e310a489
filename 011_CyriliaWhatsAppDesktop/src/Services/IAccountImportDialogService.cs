/*
 * Shows the account import dialog asynchronously, returning a boolean outcome.
 */
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Desktop.Services;

public interface IAccountImportDialogService
{
    Task<bool> ShowAsync();
}
