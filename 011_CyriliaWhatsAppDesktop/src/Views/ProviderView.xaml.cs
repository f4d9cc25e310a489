/*
 * Shows a modal QR pairing window whenever the current ProviderViewModel raises
 * QrDisplayRequested. If pairing succeeds, it runs the model's refresh command. The view holds at
 * most one subscribed model. It detaches on unload or when the DataContext changes, and
 * re-attaches on load.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class ProviderView : UserControl
{
    private ProviderViewModel? _viewModel;

    public ProviderView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// After an unload the DataContext may be unchanged, so DataContextChanged will not fire again.
    /// Loading re-subscribes here, and the null check stops a second subscription.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null && DataContext is ProviderViewModel viewModel)
        {
            _viewModel = viewModel;
            _viewModel.QrDisplayRequested += OnQrDisplayRequested;
        }
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        DetachViewModel();
        _viewModel = e.NewValue as ProviderViewModel;
        if (_viewModel is not null)
            _viewModel.QrDisplayRequested += OnQrDisplayRequested;
    }

    private void OnQrDisplayRequested(object? sender, ProviderQrDisplayEventArgs e)
    {
        // This is null when the application object is not App; QrCodeWindow then uses a no-op
        // logger.
        var logger = (System.Windows.Application.Current as App)?.LoggerFactory.CreateLogger<QrCodeWindow>();
        var window = new QrCodeWindow(
            e.SessionName, e.Status, e.Image, e.ConnectionProbe, logger)
        {
            Owner = Window.GetWindow(this)
        };

        window.ShowDialog();
        // ShowDialog blocks until the window closes, so the refresh runs only after a pairing that
        // the polling loop confirmed.
        if (window.WasConnected)
            _viewModel?.RefreshCommand.Execute(null);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => DetachViewModel();

    private void DetachViewModel()
    {
        if (_viewModel is not null)
            _viewModel.QrDisplayRequested -= OnQrDisplayRequested;
        _viewModel = null;
    }
}
