/*
 * Code-behind for the operations panel that catches Ctrl+Tab and Ctrl+Shift+Tab as they tunnel
 * down and replays them directly on a TabControl.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Overview;

public partial class OverviewOperationsView : UserControl
{
    public OverviewOperationsView() =>
        InitializeComponent();

    /// <summary>
    /// The sender must be a TabControl, or the cast below throws.
    /// </summary>
    private void OnTabPreviewKeyDown(object sender, KeyEventArgs args)
    {
        var modifiers = args.KeyboardDevice.Modifiers;

        // Only exactly Control or Control+Shift passes, so combinations that add Alt or Windows
        // fall through untouched.
        if (args.Key != Key.Tab ||
            modifiers is not (ModifierKeys.Control or
                              (ModifierKeys.Control | ModifierKeys.Shift)))
        {
            return;
        }

        var tabControl = (TabControl)sender;

        tabControl.RaiseEvent(
            new KeyEventArgs(
                args.KeyboardDevice,
                PresentationSource.FromVisual(tabControl)!,
                args.Timestamp,
                Key.Tab)
            {
                RoutedEvent = Keyboard.KeyDownEvent
            });

        // Marking the preview event handled stops the tunnelling, so focused children never
        // receive the original keystroke.
        args.Handled = true;
    }
}
