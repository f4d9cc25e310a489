/*
 * Hosts the shell view model in a window whose content is either the replacement views (custom
 * header in the non-client area, 1120 by 700 sizing) or the legacy view. Construction also starts
 * a five-minute timer for expiring error notifications and hooks Loaded and Closed. Loaded runs
 * the startup sequence once under the `_lifetime` token. Closed cancels that token, stops the
 * timer and disposes the monitors.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Cyrilia.WhatsApp.Desktop.Presentation.Shell;
using Cyrilia.WhatsApp.Desktop.Services;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop;

public partial class MainWindow : HandyControl.Controls.Window
{
    private readonly ShellViewModel _viewModel;
    /// <summary>
    /// Token passed to every startup step in OnLoaded; cancelling it in OnClosed is what lets an
    /// unfinished load end without an error.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly DispatcherTimer _notificationExpiryTimer;
    private readonly WorkerServiceCloseGuard _serviceCloseGuard;

    public MainWindow(ShellViewModel viewModel, bool useReplacementPresentation = true)
    {
        InitializeComponent();

        if (useReplacementPresentation)
        {
            ReplacementWindowSizing.Configure(this, 1120d, 700d);
        }

        _viewModel = viewModel;
        DataContext = viewModel;
        if (useReplacementPresentation)
        {
            ShowTitle = false;
            ShowIcon = false;
            NonClientAreaContent = new ReplacementWindowHeader { DataContext = viewModel };
            PresentationHost.Content = new ReplacementShellView { ShowEmbeddedHeader = false };
        }
        else
        {
            PresentationHost.Content = new LegacyShellView();
        }
        // Built with this window and the worker monitor; it is disposed first in OnClosed.
        _serviceCloseGuard = new WorkerServiceCloseGuard(this, viewModel.Dashboard.Worker);

        // Background priority lets the tick wait behind higher-priority dispatcher work; each tick
        // hands the current UTC time to the view model.
        _notificationExpiryTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMinutes(5),
        };
        _notificationExpiryTimer.Tick += OnNotificationExpiryTick;
        _notificationExpiryTimer.Start();

        Loaded += OnLoaded;
        Closed += OnClosed;
    }


    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing first makes the startup sequence run at most once for this window.
        Loaded -= OnLoaded;
        var cancellationToken = _lifetime.Token;
        // Monitors start before any data loads, and each step awaits the one before it, so an
        // exception skips the remaining steps. A failure reaches the application's unhandled
        // exception handler; a window closed while loading ends the steps quietly.
        try
        {
            await _viewModel.Dashboard.Worker.StartMonitoringAsync(cancellationToken);
            await _viewModel.Dashboard.SignalR.StartMonitoringAsync(cancellationToken);
            await _viewModel.Dashboard.Sending.StartMonitoringAsync(cancellationToken);
            await _viewModel.Scheduler.EnsureLoadedAsync(cancellationToken);
            await _viewModel.Dashboard.EnsureLoadedAsync(cancellationToken);
            await _viewModel.Provider.EnsureLoadedAsync(cancellationToken);
            await _viewModel.Groups.EnsureLoadedAsync(cancellationToken);
            await _viewModel.Updates.CheckOnStartupAsync(cancellationToken);
        }
        catch (Exception) when (cancellationToken.IsCancellationRequested)
        {
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        Closed -= OnClosed;
        _serviceCloseGuard.Dispose();
        _notificationExpiryTimer.Stop();
        _notificationExpiryTimer.Tick -= OnNotificationExpiryTick;
        // Cancelled before the monitors are disposed, so a step still awaiting in OnLoaded sees
        // cancellation and is swallowed by the filtered catch; the source itself is disposed last.
        _lifetime.Cancel();
        _viewModel.Dashboard.Worker.Dispose();
        _viewModel.Dashboard.SignalR.Dispose();
        _viewModel.Dashboard.Sending.Dispose();
        _viewModel.Scheduler.Dispose();
        _viewModel.Updates.Dispose();
        _lifetime.Dispose();
    }

    private void OnNotificationExpiryTick(object? sender, EventArgs e)
    {
        _viewModel.ExpireOldErrorNotification(DateTime.UtcNow);
    }
}
