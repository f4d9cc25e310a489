/*
 * Main shell window that runs startup in order on load: update initialization first, then the
 * shell view model, then the scheduler, stopping early when an update needs a restart. A
 * five-minute background timer asks the view model to expire old error notifications. On close the
 * timer is stopped, the lifetime token is cancelled and the child view models are disposed.
 */
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop;

public partial class MainWindow : Window
{
    private readonly ShellViewModel _viewModel;
    private readonly System.Windows.Threading.DispatcherTimer _notificationExpiryTimer;
    private readonly CancellationTokenSource _lifetime = new();

    public MainWindow(ShellViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // Background priority lets the tick give way to input and rendering.
        _notificationExpiryTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMinutes(5)
        };
        _notificationExpiryTimer.Tick += OnNotificationExpiryTick;
        _notificationExpiryTimer.Start();
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Cancellation caused by closing the window is ignored; any other error is shown as a
        // warning with its message.
        try
        {
            var updateResult = await _viewModel.Updates.InitializeAsync(_lifetime.Token);
            // When a restart is required, the rest of initialization is skipped and only a message
            // is shown here.
            if (updateResult == Services.DesktopUpdateInitializationResult.RestartRequired)
            {
                System.Windows.MessageBox.Show(
                    this,
                    "تم تنزيل تحديث المنتج وسيعاد تشغيل التطبيق لإكماله بأمان.",
                    "Cyrilia.WhatsApp",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            await _viewModel.InitializeAsync(_lifetime.Token);
            await _viewModel.Scheduler.LoadAsync(_lifetime.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(
                this,
                exception.Message,
                "Cyrilia.WhatsApp",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        Closed -= OnClosed;
        _notificationExpiryTimer.Stop();
        _notificationExpiryTimer.Tick -= OnNotificationExpiryTick;
        // Cancelling before the view models are disposed lets in-flight loads stop first; the
        // source itself is disposed last.
        _lifetime.Cancel();
        _viewModel.Dashboard.Worker.Dispose();
        _viewModel.Dashboard.SignalR.Dispose();
        _viewModel.Dashboard.Sending.Dispose();
        _viewModel.Scheduler.Dispose();
        _viewModel.Updates.Dispose();
        _lifetime.Dispose();
    }

    private void OnNotificationExpiryTick(object? sender, EventArgs e) =>
        _viewModel.ExpireOldErrorNotification(DateTime.UtcNow);
}
