using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Desktop.Services;

/// <summary>
/// Used when no dialog service is given: nothing is shown and every confirmation is declined.
/// </summary>
public sealed class NullUserDialogService : IUserDialogService
{
    public static NullUserDialogService Instance { get; } = new();

    public Task<bool> ConfirmAsync(string title, string message) => Task.FromResult(false);

    public void ShowWarning(string title, string message) { }
}
