/*
 * Builds an overview model from a `ShellViewModel` data context and binds it to
 * `PresentationRoot`. The model is rebuilt on each load or data-context change and disposed on
 * unload. The layout switches between a wide and a narrow arrangement at 1,180 pixels of width.
 * After an onboarding step change or an inline close, keyboard focus is moved on a later
 * dispatcher pass.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Cyrilia.WhatsApp.Desktop.Presentation.Provider.Onboarding;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Overview;

public partial class OverviewPage : UserControl
{
    public static readonly DependencyProperty NavigationCommandProperty =
        DependencyProperty.Register(nameof(NavigationCommand), typeof(ICommand), typeof(OverviewPage));

    public static readonly DependencyProperty ComposeCommandProperty =
        DependencyProperty.Register(nameof(ComposeCommand), typeof(ICommand), typeof(OverviewPage));

    public ICommand NavigationCommand
    {
        get => (ICommand)GetValue(NavigationCommandProperty);
        set => SetValue(NavigationCommandProperty, value);
    }

    public ICommand ComposeCommand
    {
        get => (ICommand)GetValue(ComposeCommandProperty);
        set => SetValue(ComposeCommandProperty, value);
    }

    public OverviewPresentationModel? Presentation { get; private set; }

    public OverviewPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        DataContextChanged += OnContextChanged;
    }

    /// <summary>
    /// Layout is set before attaching, and attaching happens again on every load, so a page that is
    /// unloaded and reloaded gets a fresh presentation model.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        ConfigureLayout();
        await AttachAsync();
    }
    /// <summary>
    /// Before the first load this does nothing, because `OnLoaded` will attach anyway; the same
    /// context is not attached twice.
    /// </summary>
    private async void OnContextChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
        if (IsLoaded) await AttachAsync();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs args) => ConfigureLayout();

    /// <summary>
    /// Example: at width 1,200 the columns are 1.9*, 16 and 1*, the shortcuts sit in column 2, row
    /// 0, in one column, and the metrics use six columns. At width 900 the third column collapses,
    /// the shortcuts move to row 1 with a 14-pixel top margin and three button columns, and the
    /// metrics use three columns.
    /// </summary>
    private void ConfigureLayout()
    {
        var wide = ActualWidth >= 1_180;
        MainLayout.ColumnDefinitions[0].Width = new GridLength(wide ? 1.9 : 1, GridUnitType.Star);
        MainLayout.ColumnDefinitions[1].Width = new GridLength(wide ? 16 : 0);
        MainLayout.ColumnDefinitions[2].Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        Grid.SetColumn(ShortcutsPanel, wide ? 2 : 0);
        Grid.SetRow(ShortcutsPanel, wide ? 0 : 1);
        ShortcutsPanel.Margin = new Thickness(0, wide ? 0 : 14, 0, 0);
        ShortcutsPanel.VerticalAlignment = VerticalAlignment.Top;
        ShortcutButtons.Columns = wide ? 1 : 3;
        MetricsView.ColumnCount = wide ? 6 : 3;
    }

    /// <summary>
    /// The previous model is detached first, so its handler and subscriptions are released before a
    /// new one is made. If the context is not a `ShellViewModel`, the page is left with no
    /// presentation.
    /// </summary>
    private async Task AttachAsync()
    {
        Detach();
        if (DataContext is ShellViewModel shell)
        {
            var presentation = new OverviewPresentationModel(shell, NavigationCommand, ComposeCommand);
            Presentation = presentation;
            PresentationRoot.DataContext = presentation;
            presentation.Onboarding.PropertyChanged += OnJourneyChanged;
            await presentation.AttachAsync();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs args) => Detach();

    /// <summary>
    /// This can run repeatedly: once `Presentation` is null, only the reset of the data context
    /// repeats.
    /// </summary>
    private void Detach()
    {
        if (Presentation is not null) Presentation.Onboarding.PropertyChanged -= OnJourneyChanged;
        Presentation?.Dispose();
        Presentation = null;
        PresentationRoot.DataContext = null;
    }

    /// <summary>
    /// Only `Step` changes move focus. The move is queued until after the current notification
    /// finishes, and it is skipped if the page was unloaded in between.
    /// </summary>
    private void OnJourneyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(WhatsAppOnboardingModel.Step)) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (!IsLoaded) return;
            if (Presentation?.Onboarding.IsInlineOpen == true) InlineConnectionView.FocusStep();
        });
    }

    /// <summary>
    /// The current model is captured so the queued callback can check that it is still the attached
    /// one; after a re-attach, focus is left alone.
    /// </summary>
    private void OnInlineClose(object sender, EventArgs args)
    {
        var presentation = Presentation;
        if (presentation is null) return;
        presentation.Onboarding.Close();
        Dispatcher.BeginInvoke(() =>
        {
            if (!IsLoaded || !ReferenceEquals(Presentation, presentation)) return;
            if (presentation.ShowDashboard) RefreshOverview.Focus();
            else FirstConnectionCard.FocusPrimaryAction();
        });
    }
}
