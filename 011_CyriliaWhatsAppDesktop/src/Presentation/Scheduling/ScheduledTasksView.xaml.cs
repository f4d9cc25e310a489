/*
 * Code-behind for the scheduled tasks list. It owns a presentation model built from a
 * SchedulerViewModel data context, narrows grid columns on small widths, and handles focus and
 * keys around the binding overlay. The presentation model follows the control's lifecycle: on each
 * DataContext change the old one is disposed and replaced, it is attached on Loaded and disposed
 * on Unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Scheduling;

public partial class ScheduledTasksView : UserControl
{
    public static readonly DependencyProperty PresentationProperty = DependencyProperty.Register(
        nameof(Presentation), typeof(ScheduledTasksPresentationModel), typeof(ScheduledTasksView));

    public ScheduledTasksPresentationModel? Presentation
    {
        get => (ScheduledTasksPresentationModel?)GetValue(PresentationProperty);
        // The setter is private; only the DataContextChanged handler replaces the model.
        private set => SetValue(PresentationProperty, value);
    }

    public ScheduledTasksView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            Presentation?.Dispose();
            Presentation = DataContext is SchedulerViewModel model ? new(model) : null;
            // Attach now only if already loaded; otherwise the Loaded handler attaches it.
            if (IsLoaded)
            {
                Presentation?.Attach();
            }
        };
        Loaded += (_, _) => Presentation?.Attach();
        Unloaded += (_, _) => Presentation?.Dispose();
    }

    private void OnViewportChanged(object sender, SizeChangedEventArgs args)
    {
        // Below 1100 device-independent pixels the target column is hidden and columns get fixed
        // widths; at 1100 or wider they use star sizing in a 1.6:1:1:1 ratio. Column 2 is left
        // unchanged here.
        var compact = ActualWidth < 1100;
        TargetColumn.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        TasksGrid.Columns[0].Width = compact ? new(135) : new(1.6, DataGridLengthUnitType.Star);
        TasksGrid.Columns[1].Width = compact ? new(90) : new(1, DataGridLengthUnitType.Star);
        TasksGrid.Columns[3].Width = compact ? new(115) : new(1, DataGridLengthUnitType.Star);
        TasksGrid.Columns[4].Width = compact ? new(115) : new(1, DataGridLengthUnitType.Star);
    }

    /// <summary>
    /// Deferred through the dispatcher so the checks and focus run after the current visibility
    /// change has been processed. An open overlay gets focus on its close button; otherwise focus
    /// returns to the opener button, when it is visible and enabled.
    /// </summary>
    private void OnBindingVisibleChanged(object sender, DependencyPropertyChangedEventArgs args) => Dispatcher.BeginInvoke(() =>
    {
        if (!IsVisible)
        {
            return;
        }
        if (BindingOverlay.IsVisible)
        {
            CloseTaskBinding.Focus();
            return;
        }
        if (TaskEditor.FindName("OpenTaskBinding") is Button opener && opener.IsVisible && opener.IsEnabled)
        {
            opener.Focus();
        }
    });

    private void OnBindingKeyDown(object sender, KeyEventArgs args)
    {
        // Escape on the tunnelling preview pass is ignored so that only the bubbling KeyDown pass
        // closes the overlay.
        if (args.Key == Key.Escape && args.RoutedEvent == Keyboard.PreviewKeyDownEvent)
        {
            return;
        }
        if (args.Key == Key.Escape)
        {
            Presentation?.CloseBindingCommand.Execute(null);
            args.Handled = true;
            return;
        }
        // Ctrl+N is marked handled with no action, so it stops here.
        if (args.Key == Key.N && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            args.Handled = true;
        }
    }
}
