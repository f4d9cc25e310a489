/*
 * Code-behind for the binding flyout whose DataContext is a ContextBindingSession. It exposes
 * heading and publication command and label properties for the host, and moves keyboard focus to
 * the close control when that control becomes usable. It maps Ctrl+S to save and Escape to
 * keep-draft or close. When the discard prompt appears, focus goes to its keep button.
 */
using System.Windows;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Automation;

public partial class ContextBindingView : UserControl
{
    public static readonly DependencyProperty PublicationCommandProperty =
        DependencyProperty.Register(nameof(PublicationCommand), typeof(ICommand), typeof(ContextBindingView));
    public static readonly DependencyProperty PublicationLabelProperty =
        DependencyProperty.Register(nameof(PublicationLabel), typeof(string), typeof(ContextBindingView));
    /// <summary>
    /// Heading defaults to the reply binding text when the host sets none.
    /// </summary>
    public static readonly DependencyProperty HeadingProperty =
        DependencyProperty.Register(nameof(Heading), typeof(string), typeof(ContextBindingView),
            new PropertyMetadata(ReplacementText.ReplyBinding));
    public ICommand? PublicationCommand
    {
        get => (ICommand?)GetValue(PublicationCommandProperty);
        set => SetValue(PublicationCommandProperty, value);
    }
    public string? PublicationLabel
    {
        get => (string?)GetValue(PublicationLabelProperty);
        set => SetValue(PublicationLabelProperty, value);
    }
    public string? Heading
    {
        get => (string?)GetValue(HeadingProperty);
        set => SetValue(HeadingProperty, value);
    }
    public ContextBindingView()
    {
        InitializeComponent();
        // Refocus the close control whenever it becomes available, without
        // stealing focus from child controls.
        CloseBinding.IsEnabledChanged += (_, _) =>
        {
            // Focus moves only when the flyout is visible and focus is either outside it or on the
            // flyout itself; the deferred call lets the enabled state settle first.
            if (IsVisible && CloseBinding.IsEnabled &&
                (!IsKeyboardFocusWithin || IsKeyboardFocused))
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
                    Keyboard.Focus(CloseBinding));
        };
        GotKeyboardFocus += (_, args) =>
        {
            // Focus landing on the control itself is passed on to the close button when that
            // button is enabled.
            if (ReferenceEquals(args.NewFocus, this) && CloseBinding.IsEnabled)
                Keyboard.Focus(CloseBinding);
        };
    }
    private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
        if (!IsVisible) return;
        // On becoming visible, focus goes to the close button if it is enabled, otherwise to the
        // flyout.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
            Keyboard.Focus(CloseBinding.IsEnabled ? CloseBinding : this));
    }
    private void OnKeyDown(object sender, KeyEventArgs args)
    {
        // Escape is left to child controls during the preview pass and only
        // handled once it bubbles back to the flyout.
        if (args.Key == Key.Escape && args.RoutedEvent == Keyboard.PreviewKeyDownEvent)
            return;
        // Ctrl+S is marked handled even when saving is not currently allowed.
        if (args.Key == Key.S && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) &&
            DataContext is ContextBindingSession save)
        {
            if (save.SaveCommand.CanExecute(null)) save.SaveCommand.Execute(null);
            args.Handled = true;
        }
        // Escape keeps an unsaved draft open or closes the flyout.
        if (args.Key == Key.Escape && DataContext is ContextBindingSession escape)
        {
            // While a discard prompt is showing, Escape chooses keep rather than close.
            if (escape.PendingDiscard) escape.KeepCommand.Execute(null);
            else if (escape.CloseCommand.CanExecute(null)) escape.CloseCommand.Execute(null);
            args.Handled = true;
        }
        // Ctrl+N is marked handled here so it goes no further up the element tree.
        if (args.Key == Key.N && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            args.Handled = true;
    }
    private void OnDiscardVisible(object sender, DependencyPropertyChangedEventArgs args)
    {
        // Safe default for an unsaved customization: keep editing until the
        // operator deliberately chooses to discard.
        if (sender is UIElement { IsVisible: true })
            Dispatcher.BeginInvoke(() => KeepBindingDraft.Focus());
    }
}
