/*
 * Hosts the account lifecycle review: it wraps the view model in a presentation model, shows
 * AccountLifecycleView bound to it, and refreshes the displayed time every second. A user close is
 * cancelled while changes are applying, while the state is unknown, or while input is unsaved with
 * no result, and is passed to the presentation model, which later raises CloseRequested to close
 * for real.
 */
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.Presentation.Shell;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Customers;

public sealed class AccountLifecycleReviewWindow : HandyControl.Controls.Window
{
    /// <summary>
    /// Runs only between Loaded and Closed, and each tick asks the presentation model to refresh
    /// its time text.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Set only by CloseRequested, so the Close it triggers gets past the gating in OnClosing.
    /// </summary>
    private bool _allowClose;

    public AccountLifecyclePresentationModel Presentation { get; }

    public AccountLifecycleReviewWindow(AccountLifecycleViewModel model)
    {
        Presentation = new(model);
        Title = ReplacementText.LifeTitle;
        // Preferred size is clamped to the work area, e.g. a 1000-pixel-wide work area gives a
        // width of 1000 instead of 1280.
        Width = Math.Min(1280, SystemParameters.WorkArea.Width);
        Height = Math.Min(860, SystemParameters.WorkArea.Height);
        ReplacementWindowSizing.Configure(this, 1040, 600);
        FontFamily = (FontFamily)FindResource("CyriliaFontFamily");
        FlowDirection = FlowDirection.RightToLeft;
        Background = (Brush)FindResource("ReplacementSunkBrush");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new AccountLifecycleView { DataContext = Presentation };
        Presentation.CloseRequested += CloseRequested;
        _clock.Tick += OnTick;
        Loaded += OnLoaded;
        Closing += OnClosing;
        // Teardown removes the subscriptions and disposes both the presentation model and the view
        // model passed in, so neither may be reused after the window closes.
        Closed += (_, _) =>
        {
            _clock.Stop();
            _clock.Tick -= OnTick;
            Presentation.CloseRequested -= CloseRequested;
            Presentation.Dispose();
            model.Dispose();
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        // Unsubscribing means initialization runs once even if Loaded fires again.
        Loaded -= OnLoaded;
        _clock.Start();
        await Presentation.Model.InitializeAsync();
    }

    private void OnTick(object? sender, EventArgs args) => Presentation.RefreshTime();

    private void CloseRequested()
    {
        _allowClose = true;
        Close();
    }

    private void OnClosing(object? sender, CancelEventArgs args)
    {
        if (_allowClose) return;
        if (Presentation.Model.IsApplying || Presentation.IsUnknown ||
            (!Presentation.HasResult && Presentation.HasInputChanges))
        {
            args.Cancel = true;
            Presentation.RequestClose();
        }
    }
}
