using System.Threading.Tasks;
using System.Windows;
using Cyrilia.WhatsApp.Desktop.Presentation.Shell;

namespace Cyrilia.WhatsApp.Desktop.Services;

/// <summary>
/// Shows confirmations and warnings as message boxes owned by the active window.
/// </summary>
public sealed class WpfUserDialogService : IUserDialogService
{
    public Task<bool> ConfirmAsync(string title, string message)
        => Task.FromResult(ApplicationMessageBox.Show(ActiveWindow(), message, title,
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes);

    public void ShowWarning(string title, string message)
        => ApplicationMessageBox.Show(ActiveWindow(), message, title, MessageBoxButton.OK, MessageBoxImage.Warning);

    private static Window? ActiveWindow()
    {
        foreach (Window window in System.Windows.Application.Current.Windows)
            if (window.IsActive) return window;
        return System.Windows.Application.Current.MainWindow;
    }
}
