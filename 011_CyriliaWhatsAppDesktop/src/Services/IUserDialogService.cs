/*
 * Asks the user to confirm, returning a boolean, or shows a warning.
 */
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Desktop.Services;

public interface IUserDialogService
{
    Task<bool> ConfirmAsync(string title, string message);
    void ShowWarning(string title, string message);
}
