/*
 * Hosts the account import view model in a dialog that owns it for one use. The model is loaded
 * once, when the window first loads. When the model raises AccountImported, the dialog closes with
 * a true result. On close, the window unsubscribes from the model and disposes it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using HandyControl.Controls;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class AccountImportWindow : HandyControl.Controls.Window
{
    private readonly AccountImportViewModel _viewModel;

    public AccountImportWindow(AccountImportViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Loaded += OnLoaded;
        _viewModel.AccountImported += OnAccountImported;
        Closed += OnClosed;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unhooking before the await means a later Loaded event on the same window cannot start a
        // second load.
        Loaded -= OnLoaded;
        await _viewModel.LoadAsync().ConfigureAwait(true);
    }

    private void OnAccountImported(object sender, EventArgs e)
    {
        // Setting DialogResult on a window opened with ShowDialog closes it, and ShowDialog then
        // returns true.
        DialogResult = true;
    }

    private void OnClosed(object sender, EventArgs e)
    {
        _viewModel.AccountImported -= OnAccountImported;
        _viewModel.Dispose();
        Closed -= OnClosed;
    }
}
