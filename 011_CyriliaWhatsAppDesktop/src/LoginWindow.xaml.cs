/*
 * Runs the login dialog over a LoginViewModel, either with its XAML controls or with a LoginView
 * that replaces the content. The password box in use is filled from a remembered password when the
 * window loads. It is cleared after every login attempt, on forget, and on close. A LoginSucceeded
 * event from the view model sets WasSuccessful and closes the dialog with a true result. Closing
 * cancels the token passed to any pending login.
 */
using System;
using System.Windows;
using Cyrilia.WhatsApp.Desktop.Presentation.Shell;
using Cyrilia.WhatsApp.Desktop.Presentation.Startup;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop;

public partial class LoginWindow
{
    private readonly LoginViewModel _viewModel;
    private readonly LoginView? _replacement;

    /// <summary>
    /// Chooses the replacement view's password box when it exists, otherwise the XAML box.
    /// </summary>
    private System.Windows.Controls.PasswordBox ActivePasswordInput =>
        _replacement?.PasswordControl ?? PasswordInput;

    public LoginWindow(LoginViewModel viewModel)
        : this(viewModel, true)
    {
    }

    // Cancelled when this window closes.
    private readonly System.Threading.CancellationTokenSource _lifetime = new();

    public LoginWindow(LoginViewModel viewModel, bool useReplacementPresentation)
    {
        InitializeComponent();

        _viewModel = viewModel;
        DataContext = viewModel;

        if (useReplacementPresentation)
        {
            _replacement = new LoginView();
            _replacement.LoginRequested += OnLoginClick;
            _replacement.ForgetRequested += OnForgetCredentialsClick;
            _replacement.CloseRequested += (_, _) => Close();
            Content = _replacement;
            Title = StartupText.LoginTitle;
            Width = Math.Min(920, SystemParameters.WorkArea.Width);
            Height = Math.Min(680, SystemParameters.WorkArea.Height);
            ReplacementWindowSizing.Configure(this, minimumWidth: 840, minimumHeight: 560);
            // Escape closes the window only in the replacement presentation; nothing here wires it
            // for the XAML layout.
            KeyDown += (_, args) =>
            {
                if (args.Key == System.Windows.Input.Key.Escape && !args.Handled)
                {
                    args.Handled = true;
                    Close();
                }
            };
        }

        _viewModel.LoginSucceeded += OnLoginSucceeded;
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    /// <summary>
    /// Set only by OnLoginSucceeded, so it stays false when the user closes the window without
    /// logging in.
    /// </summary>
    public bool WasSuccessful { get; private set; }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribes so the password is filled at most once, even if Loaded is raised again.
        Loaded -= OnLoaded;

        // A null remembered password becomes empty, which leads to the else branch below.
        ActivePasswordInput.Password = _viewModel.TakeRememberedPassword() ?? string.Empty;
        if (ActivePasswordInput.Password.Length > 0)
        {
            // Selecting the remembered password lets typing replace it entirely.
            ActivePasswordInput.SelectAll();
            if (_replacement is not null)
            {
                ActivePasswordInput.Focus();
            }
        }
        else
        {
            // With no remembered password, focus goes to the name field, and only in the
            // replacement view.
            _replacement?.NameControl.Focus();
        }
    }

    private void OnForgetCredentialsClick(object sender, RoutedEventArgs e)
    {
        ActivePasswordInput.Clear();
        _viewModel.ForgetSavedCredentials();
    }

    private async void OnLoginClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.LoginAsync(
                ActivePasswordInput.Password, _lifetime.Token);
        }
        finally
        {
            // The finally block clears the box whether the login succeeds, fails, throws or is
            // cancelled.
            ActivePasswordInput.Clear();
        }
    }

    private void OnLoginSucceeded(object sender, EventArgs e)
    {
        WasSuccessful = true;
        // Setting DialogResult closes the dialog, which then runs OnClosed.
        DialogResult = true;
    }

    private void OnClosed(object sender, EventArgs e)
    {
        // Cancels any login still running before the token source is disposed.
        _lifetime.Cancel();
        _viewModel.LoginSucceeded -= OnLoginSucceeded;
        ActivePasswordInput.Clear();
        _lifetime.Dispose();
    }
}
