/*
 * Wraps an AutoReplyViewModel data context in an AutoReplyPresentationModel, exposed as
 * Presentation, and disposes the old wrapper whenever the data context changes. Loading attaches
 * the wrapper and awaits the view model's initial load. Unloading disposes the wrapper. The
 * handlers keep list selection and keyboard focus in line with the presentation state and defer
 * those updates through the dispatcher.
 */
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Automation;

public partial class AutoReplyPage : UserControl
{
    public static readonly DependencyProperty PresentationProperty = DependencyProperty.Register(nameof(Presentation), typeof(AutoReplyPresentationModel), typeof(AutoReplyPage));
    public AutoReplyPresentationModel? Presentation { get => (AutoReplyPresentationModel?)GetValue(PresentationProperty); private set => SetValue(PresentationProperty, value); }
    public AutoReplyPage()
    {
        InitializeComponent();
        // Any data context other than AutoReplyViewModel leaves Presentation null, and the
        // handlers below check for that.
        DataContextChanged += (_, _) => { Presentation?.Dispose(); Presentation = DataContext is AutoReplyViewModel model ? new AutoReplyPresentationModel(model) : null; };
        Loaded += OnLoaded;
        // The wrapper is disposed but kept, so a later Loaded calls Attach on this same instance.
        Unloaded += (_, _) => Presentation?.Dispose();
        PreviewKeyDown += (_, args) =>
        {
            // While a discard is pending, Ctrl+N is marked handled in the preview phase, so
            // elements below never receive it.
            if (Presentation?.PendingDiscard == true
                && args.Key == Key.N
                && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                args.Handled = true;
            }
        };
    }
    private void OnDiscardVisible(object sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is UIElement element && element.IsVisible)
        {
            // Focus is requested on a later dispatcher turn, not inside the visibility
            // notification.
            Dispatcher.BeginInvoke(new Action(() => KeepReplyDraft.Focus()));
        }
    }
    /// <summary>После закрытия баннера сохранения клавиатурный фокус не сбрасывается средой; без его переноса OnKeyDown страницы не вызывается ни по стрелкам, ни по Enter.</summary>
    private void OnBindingVisibilityChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
        // Only a change to hidden counts, and only while the page is visible and in service mode.
        if (args.NewValue is bool shown && !shown && IsVisible && Presentation?.IsService == true)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => Keyboard.Focus((Button)ReplyServiceEditor.FindName("OpenReplyBinding"))));
        }
    }
    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        Presentation?.Attach();
        if (DataContext is AutoReplyViewModel model)
        {
            await model.EnsureLoadedAsync();
        }
    }

    private void OnServiceSelected(object sender, SelectionChangedEventArgs args)
    {
        // The ReferenceEquals check also ends the re-entry caused by the deferred reset below,
        // because that reset sets SelectedItem to workbench.Selected.
        if (ServicesList.SelectedItem is AutoReplyServiceItem item && Presentation is { } workbench && !ReferenceEquals(item, workbench.Selected))
        {
            // If CanExecute refuses, Selected stays unchanged and the reset brings back the
            // previous row.
            if (workbench.SelectCommand.CanExecute(item)) workbench.SelectCommand.Execute(item);
            // Список предлагает выделение выбора, но защищённый черновик уже зафиксировал прежний элемент; сохраняет прежнее визуальное состояние без изменения
            Dispatcher.BeginInvoke(new Action(() => ServicesList.SelectedItem = workbench.Selected));
        }
    }
}
