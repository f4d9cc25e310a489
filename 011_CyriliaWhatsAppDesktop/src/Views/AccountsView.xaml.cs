/*
 * Lists accounts and opens a modal editor for the clicked one. Deleted accounts go to the
 * lifecycle flow instead. Other accounts are selected for editing and shown in an
 * AccountsEditorView inside a new owned window, which cannot close while the editor is busy.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class AccountsView : UserControl
{
    /// <summary>
    /// Blocks re-entry: the handler awaits before ShowDialog blocks, so without this flag a second
    /// click could open a second editor. It is cleared in finally, whether the handler returns
    /// early, throws or finishes.
    /// </summary>
    private bool _editorOpen;

    public AccountsView()
    {
        InitializeComponent();
    }

    private async void EditAccount(object sender, RoutedEventArgs e)
    {
        if (_editorOpen
            || DataContext is not AccountsViewModel { IsLoading: false } model
            || sender is not Button { Tag: AccountRowViewModel account })
        {
            return;
        }

        _editorOpen = true;
        try
        {
            if (account.IsDeleted)
            {
                model.SelectedAccount = account;
                await model.OpenLifecycleAsync();
                return;
            }

            // When selection fails, no window is opened.
            if (!await model.SelectForEditingAsync(account))
            {
                return;
            }

            // Sizes are capped by the work area. On a 1366×728 area the window is 820×600; on a
            // 700-pixel-wide area the width becomes 700. MinWidth and MinHeight still apply.
            Window window = new HandyControl.Controls.Window
            {
                Title = $"إعدادات الحساب — {account.AccountName}",
                Content = new AccountsEditorView { DataContext = model },
                Owner = Window.GetWindow(this),
                Width = Math.Min(820, SystemParameters.WorkArea.Width),
                Height = Math.Min(600, SystemParameters.WorkArea.Height),
                MinWidth = 640,
                MinHeight = 400,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            window.Closing += (_, args) => args.Cancel = model.IsEditorBusy;
            window.ShowDialog();
        }
        finally
        {
            _editorOpen = false;
        }
    }
}
