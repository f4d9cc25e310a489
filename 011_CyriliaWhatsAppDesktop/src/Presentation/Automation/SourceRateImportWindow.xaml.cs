/*
 * Two-step modal over a SourceExchangeRatesViewModel. Next moves from selection to review, and
 * Back returns unless the model is busy. Confirm builds the import from the model, stores it in
 * Selection and closes with a true dialog result. The window re-raises all its properties and
 * command states whenever the model changes. Loading starts on Loaded with a token that is
 * canceled when the window closes, at which point the model subscription is also removed.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using HandyControl.Controls;
using Cyrilia.WhatsApp.Application.ExchangeRates;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Automation;

/// <summary>
/// Modal review step. The caller still owns persistence after displaying the
/// result, so canceling here leaves existing local rates untouched.
/// </summary>
public partial class SourceRateImportWindow : HandyControl.Controls.Window, INotifyPropertyChanged
{
    private readonly SourceExchangeRatesViewModel _model;
    /// <summary>
    /// Canceled and disposed in Closed, so a load still running after the window closes is told to
    /// stop.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    public SourceRateImportWindow(SourceExchangeRatesViewModel model)
    {
        _model = model;
        NextCommand = new RelayCommand(_ => { IsReview = true; Notify(); },
            _ => !IsReview && model.CanPreviewImport);
        BackCommand = new RelayCommand(_ => { IsReview = false; Notify(); },
            _ => IsReview && !model.IsBusy);
        ConfirmCommand = new RelayCommand(_ =>
        {
            Selection = model.CreateImport();
            // When CreateImport returns null the window stays open and Selection remains null.
            if (Selection is not null) DialogResult = true;
        }, _ => IsReview && model.CanImport);
        InitializeComponent();
        DataContext = model;
        model.PropertyChanged += OnModelChanged;
        Loaded += async (_, _) => await model.EnsureLoadedAsync(_lifetime.Token);
        Closed += (_, _) =>
        {
            model.PropertyChanged -= OnModelChanged;
            _lifetime.Cancel();
            _lifetime.Dispose();
        };
    }
    public RelayCommand NextCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand ConfirmCommand { get; }
    public ImportPublishedExchangeRate? Selection { get; private set; }
    public bool IsReview { get; private set; }
    /// <summary>
    /// Both visibilities and StepLabel derive from IsReview, so Notify refreshes them together.
    /// </summary>
    public Visibility SelectVisibility => IsReview ? Visibility.Collapsed : Visibility.Visible;
    public Visibility ReviewVisibility => IsReview ? Visibility.Visible : Visibility.Collapsed;
    public string StepLabel => IsReview ? ReplacementText.RatesReviewStep : ReplacementText.RatesSelectStep;
    private void OnModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        Notify();
    }
    private void Notify()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        NextCommand.RaiseCanExecuteChanged();
        BackCommand.RaiseCanExecuteChanged();
        ConfirmCommand.RaiseCanExecuteChanged();
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
