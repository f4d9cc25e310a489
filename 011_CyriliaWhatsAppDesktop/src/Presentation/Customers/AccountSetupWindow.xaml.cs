/*
 * Hosts the wizard view in a right-to-left window sized to the work area. Closing while the model
 * is busy, has a draft or has binding open goes through the model's guarded close. CloseRequested
 * sets _allowClose so the next Closing passes, and RulesRequested opens the rules dialog owned by
 * this window. Closed unsubscribes both events and disposes the model, so the window ends the
 * model's lifetime.
 */
using System;
using System.ComponentModel;
using System.Windows;
using HandyControl.Controls;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.Presentation.Shell;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Customers;

/// <summary>Window shell for the account wizard.</summary>
public sealed class AccountSetupWindow : HandyControl.Controls.Window
{
    private readonly AccountSetupPresentationModel _model;
    /// <summary>
    /// Set only when the model raises CloseRequested; after that, OnClosing stops intercepting.
    /// </summary>
    private bool _allowClose;

    public AccountSetupWindow(AccountSetupPresentationModel model)
    {
        _model = model;
        Title = ReplacementText.C3Title;
        // Prefers 1060 by 820 but shrinks to fit the work area; for example, a work area 1000 wide
        // gives Width 1000.
        Width = Math.Min(1060, SystemParameters.WorkArea.Width);
        Height = Math.Min(820, SystemParameters.WorkArea.Height);
        MinWidth = 820;
        MinHeight = 560;
        ReplacementWindowSizing.Configure(this, 820, 560);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = FlowDirection.RightToLeft;
        FontFamily = (System.Windows.Media.FontFamily)FindResource("CyriliaFontFamily");
        Background = (System.Windows.Media.Brush)FindResource("ReplacementSunkBrush");
        Content = new AccountSetupView { DataContext = model };
        model.CloseRequested += OnCloseRequested;
        model.Profile.Settings.RulesRequested += OnRulesRequested;
        Loaded += OnLoaded;
        Closing += OnClosing;
        Closed += (_, _) =>
        {
            model.CloseRequested -= OnCloseRequested;
            model.Profile.Settings.RulesRequested -= OnRulesRequested;
            model.Dispose();
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        // Unsubscribing first means LoadAsync runs once even if Loaded fires again.
        Loaded -= OnLoaded;
        await _model.LoadAsync();
    }

    private void OnCloseRequested(object? sender, EventArgs args)
    {
        _allowClose = true;
        Close();
    }

    private void OnClosing(object? sender, CancelEventArgs args)
    {
        if (_allowClose)
        {
            return;
        }

        // Nothing would be lost, so the close proceeds.
        if (!_model.IsBusy && !_model.HasDraft && !_model.Profile.Settings.Binding.IsOpen)
        {
            return;
        }

        // Busy, dirty, or binding-open: route through the guarded close.
        args.Cancel = true;
        // If the model later raises CloseRequested, OnCloseRequested closes the window with
        // interception turned off.
        _model.RequestClose();
    }

    private void OnRulesRequested(DailyEntryRulesContext context)
    {
        AccountRulesDialog.Show(_model.Profile.Model, context, this);
    }
}
