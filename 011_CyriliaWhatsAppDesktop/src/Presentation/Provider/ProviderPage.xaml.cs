/*
 * Hosts the provider screen. Each new ProviderViewModel context is wrapped in a fresh presentation
 * model, given to the grid and a route editor model, and attached once loaded. Visibility handlers
 * move keyboard focus between the editors, discard prompt and sessions grid. The key handler maps
 * Escape and Ctrl+S to commands.
 */
using System.Windows;
using System.Windows.Input;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider;

public partial class ProviderPage : System.Windows.Controls.UserControl
{
    public ProviderPresentationModel? Presentation { get; private set; }
    public ProviderPage()
    {
        InitializeComponent();
        DataContextChanged += OnContextChanged;
        Loaded += OnLoaded;
        Unloaded += (_, _) => Presentation?.Dispose();
    }
    private async void OnContextChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
        // The previous presentation is disposed before replacement, whether the new context is a
        // view model or not.
        Presentation?.Dispose();
        var dashboard = args.NewValue as ProviderViewModel;
        Presentation = dashboard is null ? null : new(dashboard);
        ((System.Windows.Controls.Grid)Content).DataContext = Presentation;
        ((FrameworkElement)RouteEditor.Content).DataContext = Presentation is null ? null : new ProviderRouteEditorModel(Presentation);
        // Attaching here only when already loaded leaves the not-yet-loaded case to OnLoaded, so
        // each path attaches once.
        if (IsLoaded && Presentation is not null) await Presentation.AttachAsync();
    }
    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        if (Presentation is not null) await Presentation.AttachAsync();
    }
    private void FocusEditor()
    {
        // An existing route focuses its target field, a new one its operation field; without any
        // open editor the connection URL field gets focus.
        if (Presentation?.RouteEditor == true) ((System.Windows.Controls.Control)RouteEditor.FindName(Presentation.ExistingRoute ? "RouteTarget" : "RouteOperation")).Focus();
        else if (Presentation?.CreateEditor == true) ((System.Windows.Controls.Control)CreateEditor.FindName("NewSessionName")).Focus();
        else ((System.Windows.Controls.Control)ConnectionEditor.FindName("AccountUrl")).Focus();
    }
    private void OnEditorVisible(object sender, DependencyPropertyChangedEventArgs args)
    {
        // Focus is deferred through the dispatcher so it runs after the visibility change is
        // processed; hiding the editor returns focus to the sessions grid.
        if (args.NewValue is bool visible && visible) Dispatcher.BeginInvoke(FocusEditor);
        else if (IsVisible) Dispatcher.BeginInvoke(() => ((System.Windows.Controls.DataGrid)Sessions.FindName("SessionsGrid")).Focus());
    }
    private void OnDiscardVisible(object sender, DependencyPropertyChangedEventArgs args)
    {
        if (args.NewValue is bool visible && visible) Dispatcher.BeginInvoke(() => KeepDraft.Focus());
        else if (IsVisible) Dispatcher.BeginInvoke(() =>
        {
            // When the discard prompt closes, focus goes back to an open editor if there is one.
            if (Presentation?.HasEditor == true) FocusEditor();
            else ((System.Windows.Controls.DataGrid)Sessions.FindName("SessionsGrid")).Focus();
        });
    }
    private void OnKeyDown(object sender, KeyEventArgs args)
    {
        // Escape is ignored on the preview pass, so it acts only once, on the bubbling pass.
        if (args.Key == Key.Escape && args.RoutedEvent == Keyboard.PreviewKeyDownEvent) return;
        var p = Presentation; if (p is null) return;
        if (p.PendingDiscard)
        {
            if (args.Key == Key.Escape) { p.KeepCommand.Execute(null); args.Handled = true; }
            else if (args.Key is not (Key.Tab or Key.Return or Key.Space)) args.Handled = true;
            return;
        }
        if (args.Key == Key.Escape && p.HasEditor) { p.CloseCommand.Execute(null); args.Handled = true; }
        if (args.Key == Key.S && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && p.HasEditor)
        {
            // Ctrl+S saves with the route or general save command, marking the key handled even if
            // saving is disabled.
            if (p.RouteEditor) { if (p.RouteSaveCommand.CanExecute(null)) p.RouteSaveCommand.Execute(null); }
            else if (p.SaveCommand.CanExecute(null)) p.SaveCommand.Execute(null);
            args.Handled = true;
        }
        // Ctrl+N is swallowed while any editor is open.
        if (args.Key == Key.N && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && p.HasEditor) args.Handled = true;
    }
}
