/*
 * Hosts the account import view model: on load the window initializes it, an imported account
 * closes the window with a true dialog result, and on close the handlers are detached and the view
 * model is disposed.
 */
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System.Windows;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class AccountImportWindow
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
        await _viewModel.InitializeAsync()
            .ConfigureAwait(true);
    }

    private void OnAccountImported(object? sender, EventArgs e)
    {
        // Setting DialogResult closes a window shown through ShowDialog and returns true to its
        // caller.
        DialogResult = true;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _viewModel.AccountImported -= OnAccountImported;
        _viewModel.Dispose();
        Closed -= OnClosed;
    }
}
