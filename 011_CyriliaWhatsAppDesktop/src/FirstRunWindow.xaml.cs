/*
 * Runs the first-run setup window over a FirstRunSetupModel. The window shows either the controls
 * from its XAML or, by default, a FirstRunSetupView that replaces the whole content. Button clicks
 * and view events call async model operations. The model's PropertyChanged events then refresh
 * which controls are enabled and the combined status text. The model can veto closing, and once
 * the window has closed it is detached, the password input is cleared and the model is disposed.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Desktop.Presentation.Shell;
using Cyrilia.WhatsApp.Desktop.Presentation.Startup;
using Cyrilia.WhatsApp.Desktop.Services;
using Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;
using Microsoft.Extensions.Logging;

namespace Cyrilia.WhatsApp.Desktop;

public partial class FirstRunWindow
{
    private readonly FirstRunSetupModel _model;
    private readonly FirstRunSetupView? _replacement;

    /// <summary>
    /// Every password read and PasswordChanged subscription goes through this property, so both
    /// presentations share one code path; it is fixed once the constructor has set _replacement.
    /// </summary>
    private PasswordBox ConnectionInput => _replacement?.SourceInput ?? LegacyConnectionBox;

    public FirstRunWindow(
        string productConnectionString,
        string reportPath,
        FirstRunStateStore stateStore,
        ILogger<FirstRunWindow>? logger = null)
        : this(productConnectionString, reportPath, stateStore, logger, true)
    {
    }

    /// <summary>
    /// A null logger becomes NullLogger.Instance, so the operations object always gets a non-null
    /// ILogger.
    /// </summary>
    public FirstRunWindow(
        string productConnectionString,
        string reportPath,
        FirstRunStateStore stateStore,
        ILogger<FirstRunWindow>? logger,
        bool useReplacementPresentation)
        : this(
            new FirstRunSetupModel(new FirstRunSetupOperations(
                productConnectionString,
                reportPath,
                stateStore,
                (ILogger?)logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance)),
            useReplacementPresentation)
    {
    }

    public FirstRunWindow(
        FirstRunSetupModel model,
        bool useReplacementPresentation = true)
    {
        // This must run first because OnModelChanged sets IsEnabled on the XAML controls even when
        // the replacement view is shown.
        InitializeComponent();
        _model = model;
        DataContext = model;

        if (useReplacementPresentation)
        {
            _replacement = new FirstRunSetupView();
            _replacement.ScanRequested += Plan_Click;
            _replacement.ApplyRequested += Apply_Click;
            _replacement.SkipRequested += Skip_Click;
            _replacement.RecheckRequested += ReadOutcome_Click;
            _replacement.ContinueRequested += Continue_Click;
            _replacement.CloseRequested += Close_Click;
            // Swapping Content removes the XAML controls from view, but they stay alive and are
            // still updated by OnModelChanged.
            Content = _replacement;
            Title = StartupText.Title;
            // Clamps to the work area: on a work area 1024 pixels wide the window gets 1024
            // instead of 1120.
            Width = Math.Min(1120, SystemParameters.WorkArea.Width);
            Height = Math.Min(760, SystemParameters.WorkArea.Height);
            ReplacementWindowSizing.Configure(this, minimumWidth: 840, minimumHeight: 560);
        }

        ConnectionInput.PasswordChanged += OnSourceChanged;
        _model.PropertyChanged += OnModelChanged;
        Closing += OnClosing;
        Closed += OnClosed;
        KeyDown += OnKeyDown;
        Loaded += (_, _) => ConnectionInput.Focus();
        // A null property name stands for "everything changed", so controls reflect the model's
        // state before any real change arrives.
        OnModelChanged(this, new PropertyChangedEventArgs(null));
    }

    private void OnSourceChanged(object sender, RoutedEventArgs args)
    {
        _model.SourceChanged();
    }

    private async void Plan_Click(object sender, RoutedEventArgs args)
    {
        // The password is read from the box only when a scan starts and is passed to the model as
        // a plain string.
        await _model.ScanAsync(ConnectionInput.Password);
    }

    private async void Apply_Click(object sender, RoutedEventArgs args)
    {
        await _model.ApplyAsync();
        CompleteLegacy();
    }

    private async void Skip_Click(object sender, RoutedEventArgs args)
    {
        await _model.SkipAsync();
        CompleteLegacy();
    }

    private async void ReadOutcome_Click(object sender, RoutedEventArgs args)
    {
        await _model.ReadOutcomeAsync();
        CompleteLegacy();
    }

    /// <summary>
    /// Only the XAML presentation closes itself with success after an operation; the replacement
    /// view waits for an explicit Continue.
    /// </summary>
    private void CompleteLegacy()
    {
        if (_replacement is null && _model.CanContinue)
        {
            DialogResult = true;
        }
    }

    private void Continue_Click(object sender, RoutedEventArgs args)
    {
        if (_model.CanContinue)
        {
            DialogResult = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs args)
    {
        Close();
    }

    private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs args)
    {
        if (args.Key == System.Windows.Input.Key.Escape && !args.Handled)
        {
            args.Handled = true;
            Close();
        }
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        LegacyConnectionBox.IsEnabled = _model.CanEditSource;
        PlanButton.IsEnabled = _model.CanPlan;
        ApplyButton.IsEnabled = _model.CanApply;
        SkipButton.IsEnabled = _model.CanSkip;
        ReadOutcomeButton.IsEnabled = _model.CanReadOutcome;
        ReadOutcomeButton.Visibility = _model.HasUncertainOutcome
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Blank values are dropped and duplicates appear once; if Status and Error hold the same
        // text, it is shown once.
        StatusText.Text = string.Join(
            Environment.NewLine,
            new[] { _model.Status, _model.Error, _model.SummaryText, _model.PlanDetails }
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct());
        _replacement?.Show(_model);
    }

    private void OnClosing(object? sender, CancelEventArgs args)
    {
        // Every close path, including Escape, the Close button and setting DialogResult, passes
        // through here, so the model can keep the window open.
        args.Cancel = !_model.TryClose();
    }

    private void OnClosed(object? sender, EventArgs args)
    {
        _model.PropertyChanged -= OnModelChanged;
        ConnectionInput.PasswordChanged -= OnSourceChanged;
        // Clears the secret held in the password box after the window has closed.
        ConnectionInput.Clear();
        _model.Dispose();
    }
}
