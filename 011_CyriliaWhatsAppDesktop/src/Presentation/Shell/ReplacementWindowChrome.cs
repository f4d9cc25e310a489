/*
 * Applies theme brushes, caption height, font and localized labels to every HandyControl window as
 * it loads. Register installs a class-level Loaded handler once per process, guarded by a static
 * flag. OnLoaded passes a window to Apply only when the window itself raised Loaded. Apply can
 * also be called directly on a window.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using HandyControl.Controls;
using HandyControl.Interactivity; using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
namespace Cyrilia.WhatsApp.Desktop.Presentation.Shell;
/// <summary>Keeps attached legacy dialogs inside the replacement theme.</summary>
public static class ReplacementWindowChrome
{
    private static bool _registered;

    public static void Register()
    {
        // Later calls return at once, so the class handler is registered only once.
        if (_registered) return; EventManager.RegisterClassHandler(typeof(HandyControl.Controls.Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded)); _registered = true;
    }
    private static void OnLoaded(object sender, RoutedEventArgs args) { if (sender is HandyControl.Controls.Window window && args.OriginalSource == window) Apply(window); }
    public static void Apply(HandyControl.Controls.Window window)
    {
        // Resource references are used instead of fixed brushes, so the chrome follows changes to
        // the resource dictionaries.
        window.SetResourceReference(HandyControl.Controls.Window.NonClientAreaBackgroundProperty, "ReplacementChromeBrush");
        window.SetResourceReference(HandyControl.Controls.Window.NonClientAreaForegroundProperty, "ReplacementChromeInkBrush");
        window.SetResourceReference(HandyControl.Controls.Window.OtherButtonForegroundProperty, "ReplacementChromeInkBrush");
        window.SetResourceReference(HandyControl.Controls.Window.CloseButtonForegroundProperty, "ReplacementChromeInkBrush");
        window.SetResourceReference(HandyControl.Controls.Window.OtherButtonHoverBackgroundProperty, "ReplacementChromeHoverBrush");
        window.SetResourceReference(HandyControl.Controls.Window.OtherButtonHoverForegroundProperty, "ReplacementChromeInkBrush");
        window.SetResourceReference(HandyControl.Controls.Window.CloseButtonHoverBackgroundProperty, "ReplacementDangerBrush");
        window.SetResourceReference(HandyControl.Controls.Window.CloseButtonHoverForegroundProperty, "ReplacementChromeInkBrush"); window.NonClientAreaHeight = 44;
        // A font set locally on the window is kept; only windows without one get the shared font
        // family.
        if (window.ReadLocalValue(Control.FontFamilyProperty) == DependencyProperty.UnsetValue) window.SetResourceReference(Control.FontFamilyProperty, "CyriliaFontFamily");
        // ApplyTemplate runs first so FindName can reach template parts. Both ButtonClose and
        // PART_ButtonClose are tried, and any name not found in the template is skipped.
        window.ApplyTemplate(); CaptionButton(window, "ButtonMin", ReplacementText.WindowMinimize); CaptionButton(window, "ButtonMax", ReplacementText.WindowMaximize); CaptionButton(window, "ButtonRestore", ReplacementText.WindowRestore); CaptionButton(window, "ButtonClose", ReplacementText.WindowClose); CaptionButton(window, "PART_ButtonClose", ReplacementText.WindowClose);
        // On message boxes, buttons are relabelled by their command: Yes, No, Confirm as OK, and
        // Cancel. Each matched button's Content and automation name get the same label; buttons
        // with other commands stay as they are.
        if (window is HandyControl.Controls.MessageBox && window.Template.FindName("PART_Panel", window) is Panel panel) foreach (var button in panel.Children.OfType<Button>()) { var label = button.Command == ControlCommands.Yes ? ReplacementText.DialogYes : button.Command == ControlCommands.No ? ReplacementText.DialogNo : button.Command == ControlCommands.Confirm ? ReplacementText.DialogOk : button.Command == ControlCommands.Cancel ? ReplacementText.DialogCancel : null; if (label is null) continue; button.Content = label; AutomationProperties.SetName(button, label); }
    }
    private static void CaptionButton(HandyControl.Controls.Window window, string name, string text)
    {
        if (window.Template.FindName(name, window) is Button button)
        {
            // Binding the button's height to NonClientAreaHeight (44 after Apply) makes the
            // caption buttons fill the title bar.
            AutomationProperties.SetName(button, text); button.ToolTip = text; button.SetBinding(FrameworkElement.HeightProperty, new System.Windows.Data.Binding(nameof(HandyControl.Controls.Window.NonClientAreaHeight)) { Source = window });
        }
    }
}
