/*
 * Opens the account settings editor as a modal window from a row button, but only after the view
 * model has loaded that account for editing. A flag stops a second click from starting another
 * editor while one is loading or open.
 */
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class AccountsView : UserControl
{
    /// <summary>
    /// Set before the asynchronous load starts and cleared only after the modal window returns, so
    /// it also covers the loading gap.
    /// </summary>
    private bool _editorOpen;

    public AccountsView() => InitializeComponent();

    private async void EditAccount(object sender, RoutedEventArgs e)
    {
        if (_editorOpen) return;
        if (DataContext is not AccountsViewModel model
            || model.IsLoading
            || (sender as Button)?.Tag is not AccountRowViewModel account)
        {
            return;
        }

        _editorOpen = true;
        try
        {
            // If the account cannot be selected, no window opens; the finally block still clears
            // the flag.
            if (!await model.SelectForEditingAsync(account)) return;
            var window = new Window
            {
                Title = "إعدادات الحساب — " + account.AccountName,
                Content = new AccountsEditorView { DataContext = model },
                Owner = Window.GetWindow(this),
                Width = Math.Min(820, SystemParameters.WorkArea.Width),
                Height = Math.Min(600, SystemParameters.WorkArea.Height),
                MinWidth = 640,
                MinHeight = 400,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // Closing from the title bar is cancelled while the editor is busy, matching the check
            // in the editor's own close button.
            window.Closing += delegate(object _, CancelEventArgs args) { args.Cancel = model.IsEditorBusy; };
            window.ShowDialog();
        }
        finally
        {
            _editorOpen = false;
        }
    }
}
