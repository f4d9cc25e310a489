/*
 * Hosts the templates screen. It builds a TemplatesPresentationModel whenever the DataContext is a
 * TemplatesViewModel, attaches it on load and disposes it on unload or replacement. Handlers pass
 * list selection, keyboard shortcuts and focus changes to that model. The rules request opens a
 * modal editor that closes itself once its source can no longer be edited.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using HandyControl.Controls;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Templates;
using Cyrilia.WhatsApp.Desktop.Presentation.DailyRules;
using Cyrilia.WhatsApp.Desktop.ViewModels;
namespace Cyrilia.WhatsApp.Desktop.Presentation.Templates;
public partial class TemplatesPage : UserControl
{
    public static readonly DependencyProperty PresentationProperty = DependencyProperty.Register(nameof(Presentation), typeof(TemplatesPresentationModel), typeof(TemplatesPage));
    public TemplatesPresentationModel? Presentation { get => (TemplatesPresentationModel?)GetValue(PresentationProperty); private set => SetValue(PresentationProperty, value); }
    public TemplatesPage()
    {
        InitializeComponent();
        // Unhooks and disposes the previous model before building the next one. If the page is
        // already loaded, the new model attaches at once, because OnLoaded covers only the load
        // itself.
        DataContextChanged += async (_, _) => { var old = Presentation; if (old is not null) { old.RulesRequested -= OnRules; old.Dispose(); } Presentation = DataContext as TemplatesViewModel is { } m ? new TemplatesPresentationModel(m) : null; if (Presentation is not null) Presentation.RulesRequested += OnRules; if (IsLoaded && Presentation is { } attached) await attached.AttachAsync(); };
        Loaded += OnLoaded; Unloaded += (_, _) => Presentation?.Dispose();
    }
    private async void OnLoaded(object sender, RoutedEventArgs args) { if (Presentation is not null) await Presentation.AttachAsync(); }
    private async void OnLocalSelected(object sender, SelectionChangedEventArgs args)
    {
        var model = Presentation; if (model is null) return;
        var selected = LocalList.SelectedItem as MessageTemplateListItem;
        if (selected is null || ReferenceEquals(selected, model.Model.SelectedTemplate)) return;
        // The list may highlight the targeted row before confirmation. On cancel,
        // put the last committed selection back.
        await model.OpenLocalAsync(selected);
        LocalList.SetCurrentValue(Selector.SelectedItemProperty, model.Model.SelectedTemplate);
    }
    private void OnDefinitions(object sender, RoutedEventArgs args) { if (Presentation is not null) _ = Presentation.RequestAsync(() => { DefinitionsRequested?.Invoke(); return Task.CompletedTask; }); }
    public event System.Action? DefinitionsRequested;
    /// <summary>
    /// While a binding is shown, the tabs and binding rows are disabled. Otherwise their local
    /// IsEnabled value is cleared, so inherited and styled values apply again.
    /// </summary>
    private void OnBindingVisible(object sender, DependencyPropertyChangedEventArgs args) { if (args.NewValue is bool visible && visible && Presentation is not null) { TemplateTabs.IsEnabled = false; BindingRows.IsEnabled = false; } else { TemplateTabs.ClearValue(IsEnabledProperty); BindingRows.ClearValue(IsEnabledProperty); } }
    private void OnDiscardVisible(object sender, DependencyPropertyChangedEventArgs args)
    {
        // When the discard prompt appears, the keep button gets focus. When it hides, focus
        // returns at input priority to the matching editor text box, or else to the tabs.
        if (args.NewValue is bool visible && visible) Dispatcher.BeginInvoke(() => KeepDraft.Focus());
        else if (IsVisible) Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (Presentation?.IsLocal == true && Presentation.Local.HasEditor)
                Keyboard.Focus((TextBox)LocalEditor.FindName(Presentation.Local.IsNew ? "InitialText" : "ExistingText"));
            else Keyboard.Focus(TemplateTabs);
        });
    }
    private void OnKeyDown(object sender, KeyEventArgs args)
    {
        var model = Presentation; if (model is null) return;
        if (model.PendingDiscard)
        {
            if (args.Key == Key.Escape) model.KeepCommand.Execute(null);
            // While the discard prompt is open, Escape keeps the draft and every key except Tab,
            // Space and Return is swallowed, leaving only navigation and activation of the prompt.
            if (args.Key != Key.Tab && args.Key != Key.Space && args.Key != Key.Return) args.Handled = true; return;
        }
        if (model.HasBinding) return;
        // Ctrl+S saves only through the local editor's command when that command allows it, but
        // the key is marked handled either way.
        if (args.Key == Key.S && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (model.IsLocal && model.Local.SaveCommand.CanExecute(null)) model.Local.SaveCommand.Execute(null);
            args.Handled = true;
        }
    }
    private async void OnRules(TemplateProducerOption source)
    {
        var presentation = Presentation;
        if (presentation is null) return;
        var model = await presentation.ReadSelectedRuleAsync(source);
        // Without a readable rule, the rules session ends at once.
        if (model is null) { await presentation.EndRulesAsync(); return; }
        var content = new DailyRulesView { DataContext = model };
        // Size is capped by the work area, so a work area 1024 pixels wide gives a width of 1024
        // instead of 1180.
        var window = new HandyControl.Controls.Window
        {
            Title = TemplatesText.Rules, Owner = System.Windows.Window.GetWindow(this), Content = content,
            Width = Math.Min(1180, SystemParameters.WorkArea.Width), Height = Math.Min(820, SystemParameters.WorkArea.Height),
            FontFamily = FontFamily, FlowDirection = FlowDirection.RightToLeft, WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        Cyrilia.WhatsApp.Desktop.Presentation.Shell.ReplacementWindowSizing.Configure(window, 960, 560);
        bool revoked = false;
        void Observe(object? sender, PropertyChangedEventArgs args)
        {
            // revoked only ever turns true. Once the source can no longer be edited, the content
            // stays hidden and disabled, and the window closes as soon as no save is running.
            revoked |= !presentation.Workspace.CanEditSource(source);
            content.IsEnabled = !revoked; content.Visibility = revoked ? Visibility.Collapsed : Visibility.Visible;
            if (revoked && !model.IsSaving) window.Close();
        }
        // Closing is cancelled while a save runs.
        presentation.Workspace.PropertyChanged += Observe; model.PropertyChanged += Observe; window.Closing += (_, args) => args.Cancel = model.IsSaving;
        // ShowDialog blocks until the window closes. However the dialog ends, the cleanup then
        // removes the handlers, closes the rule model and ends the rules session.
        try { window.ShowDialog(); }
        finally { presentation.Workspace.PropertyChanged -= Observe; model.PropertyChanged -= Observe; model.Close(); await presentation.EndRulesAsync(); }
    }
}
