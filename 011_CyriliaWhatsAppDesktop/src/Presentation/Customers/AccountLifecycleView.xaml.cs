/*
 * Keeps keyboard focus in step with the lifecycle presentation model. It subscribes to the model
 * when loaded and moves focus when a preview becomes ready or when a pending-close prompt opens or
 * closes. Escape keeps the session or requests a close. Focus moves are queued at ContextIdle so
 * they run after the layout has updated.
 */
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Customers;

public partial class AccountLifecycleView : UserControl
{
    private AccountLifecyclePresentationModel? _model;
    /// <summary>
    /// Last seen PendingClose value, so OnChanged acts only when it switches between true and
    /// false, not on every property notification.
    /// </summary>
    private bool _pending;
    private IInputElement? _previousFocus;

    public AccountLifecycleView() => InitializeComponent();

    private void OnLoaded(object sender, RoutedEventArgs args)
    {
        // Detaching first prevents double subscriptions if Loaded fires again without an Unloaded
        // in between.
        OnUnloaded(sender, args);
        _model = DataContext as AccountLifecyclePresentationModel;
        if (_model is not null)
        {
            _model.PropertyChanged += OnChanged;
            _model.Model.PreviewReady += OnPreviewReady;
        }
        LifeActions.Focus();
    }

    private void OnUnloaded(object sender, RoutedEventArgs args)
    {
        if (_model is not null)
        {
            _model.PropertyChanged -= OnChanged;
            _model.Model.PreviewReady -= OnPreviewReady;
            _model = null;
        }
    }

    private void OnPreviewReady() => Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
    {
        // Checked again inside the queued callback, because the view may have unloaded, lost its
        // model or lost view access before the callback runs.
        if (_model is null || !IsLoaded || !_model.Model.CanView) return;
        if (_model.PendingClose) KeepLife.Focus();
        else
        {
            LifeReviewScroll.ScrollToTop();
            if (ConfirmLife.IsEnabled) ConfirmLife.Focus();
            else CloseLife.Focus();
        }
    });

    private void OnChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (_model?.PendingClose == true && !_pending)
        {
            // Focus is saved before the prompt takes it, so it can be restored when the prompt is
            // dismissed.
            _previousFocus = Keyboard.FocusedElement;
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
            {
                if (IsLoaded && _model?.PendingClose == true) KeepLife.Focus();
            });
        }
        else if (_model?.PendingClose == false && _pending)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
            {
                // Falls back to the close button when the saved element is no longer a visible,
                // enabled UIElement.
                if (_previousFocus is UIElement element && element.IsVisible && element.IsEnabled)
                    element.Focus();
                else CloseLife.Focus();
                _previousFocus = null;
            });
        }
        _pending = _model?.PendingClose == true;
    }

    private void OnKeyDown(object sender, KeyEventArgs args)
    {
        if (args.Key == Key.Escape && _model is { } model)
        {
            args.Handled = true;
            if (model.PendingClose) model.KeepCommand.Execute(null);
            else model.RequestClose();
        }
        // Ctrl+N is marked handled so bubbling handlers further up do not act on it.
        if (args.Key == Key.N && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) args.Handled = true;
    }
}
