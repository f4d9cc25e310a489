/*
 * Modal re-authentication dialog for provider management. It submits the entered password through
 * the shared LoginViewModel, using the base URL and user name captured when the dialog opened.
 * DialogResult becomes true only after the model raises LoginSucceeded. If an authorization-policy
 * change withdraws ManageProvider, any in-flight login is cancelled and the dialog closes. The
 * window refuses to close while the model reports busy.
 */
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Presentation.Shell;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider
{
    public partial class ProviderSignInWindow : HandyControl.Controls.Window
    {
        private readonly LoginViewModel _model;
        private readonly IOperationalAuthorizationPolicy _authorization;
        private readonly CancellationTokenSource _lifetime;
        /// <summary>
        /// Captured at construction and written back before every attempt, so each login targets
        /// the values present when the dialog opened, whatever else has changed on the shared model
        /// since.
        /// </summary>
        private readonly string _savedUrl;
        private readonly string _operator;
        private bool _succeeded, _revoked;

        public ProviderSignInWindow(
            LoginViewModel model,
            IOperationalAuthorizationPolicy authorization,
            CancellationToken cancellationToken)
        {
            InitializeComponent();
            _model = model;
            _authorization = authorization;
            _savedUrl = model.BaseUrl;
            _operator = model.UserName;
            // Linked to the caller's token, so either outer cancellation or a revocation here
            // stops the login. This window owns it and disposes it in OnClosed.
            _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            DataContext = model;
            ReplacementWindowSizing.Configure(this, 460d, 400d);
            _model.LoginSucceeded += OnSucceeded;
            _authorization.Changed += OnAuthorizationChanged;
            Loaded += (_, _) => PasswordInput.Focus();
            Closing += OnClosing;
            Closed += OnClosed;
        }

        private async void OnLogin(object sender, RoutedEventArgs args)
        {
            // A click while busy, after cancellation or without ManageProvider permission only
            // wipes the typed password.
            if (_model.IsBusy || _lifetime.IsCancellationRequested ||
                !_authorization.Authorize(OperationalOperation.ManageProvider).Allowed)
            {
                PasswordInput.Clear();
                return;
            }

            LoginButton.IsEnabled = PasswordInput.IsEnabled = false;
            _model.BaseUrl = _savedUrl;
            _model.UserName = _operator;
            try
            {
                await _model.LoginAsync(PasswordInput.Password, _lifetime.Token).ConfigureAwait(true);
            }
            finally
            {
                PasswordInput.Clear();
                // Controls stay disabled if a revocation arrived while the login was running.
                LoginButton.IsEnabled = PasswordInput.IsEnabled = !_revoked;
            }

            // A revocation that arrived while busy could not close the window then, because
            // OnClosing blocks it, so the close happens here once the login returns.
            if (_revoked || _lifetime.IsCancellationRequested) Close();
            else if (_succeeded) DialogResult = true;
            else PasswordInput.Focus();
        }

        private void OnSucceeded(object sender, EventArgs args) => _succeeded = true;

        private void OnAuthorizationChanged(object sender, EventArgs args)
        {
            if (_authorization.Authorize(OperationalOperation.ManageProvider).Allowed) return;
            _revoked = true;
            PasswordInput.Clear();
            _lifetime.Cancel();
            LoginButton.IsEnabled = PasswordInput.IsEnabled = false;
            if (!_model.IsBusy) Close();
        }

        private void OnCancel(object sender, RoutedEventArgs args) => Close();

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
            // Refusing to close while busy keeps the controls and the lifetime token, which
            // OnClosed disposes, alive until LoginAsync returns.
            args.Cancel = _model.IsBusy;
        }

        private void OnClosed(object sender, EventArgs args)
        {
            PasswordInput.Clear();
            _lifetime.Cancel();
            _model.LoginSucceeded -= OnSucceeded;
            _authorization.Changed -= OnAuthorizationChanged;
            _lifetime.Dispose();
        }
    }
}
