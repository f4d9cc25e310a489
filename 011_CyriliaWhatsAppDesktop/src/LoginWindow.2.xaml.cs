/*
 * Login dialog that passes the typed password to LoginViewModel and closes with a true result when
 * the view model raises LoginSucceeded. Its CancellationTokenSource lives as long as the window
 * and is cancelled on close, which signals cancellation to a login still in progress.
 */
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop;

public partial class LoginWindow : Window
{
    private readonly LoginViewModel _viewModel;
    private readonly CancellationTokenSource _lifetime = new();

    public LoginWindow(LoginViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        _viewModel.LoginSucceeded += OnLoginSucceeded;
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    public bool WasSuccessful { get; private set; }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribed on first use so the remembered password is taken only once.
        Loaded -= OnLoaded;
        PasswordInput.Password = _viewModel.TakeRememberedPassword() ?? string.Empty;
        // Selecting a prefilled password lets typing replace it.
        if (PasswordInput.Password.Length > 0) PasswordInput.SelectAll();
    }

    private void OnForgetCredentialsClick(object sender, RoutedEventArgs e)
    {
        PasswordInput.Clear();
        _viewModel.ForgetSavedCredentials();
    }

    private async void OnLoginClick(object sender, RoutedEventArgs e)
    {
        // The password box is cleared whether the login succeeds, fails or throws.
        try { await _viewModel.LoginAsync(PasswordInput.Password, _lifetime.Token); }
        finally { PasswordInput.Clear(); }
    }

    private void OnLoginSucceeded(object? sender, EventArgs e)
    {
        WasSuccessful = true;
        DialogResult = true;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Cancel comes before Dispose so that pending work sees cancellation rather than a
        // disposed source.
        _lifetime.Cancel();
        _viewModel.LoginSucceeded -= OnLoginSucceeded;
        _lifetime.Dispose();
    }
}
