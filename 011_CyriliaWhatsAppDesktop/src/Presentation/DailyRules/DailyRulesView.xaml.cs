/*
 * Keeps a DailyRulesPresentationModel built from a DailyEntryRulesViewModel data context for as
 * long as the view is loaded, and disposes it on unload or when the data context changes. Ctrl+S
 * runs the save command when allowed; Escape and OnClose close the host window unless a save is
 * running.
 */
using System.Windows;
using System.Windows.Input;
using Cyrilia.WhatsApp.Desktop.ViewModels;

#nullable disable

namespace Cyrilia.WhatsApp.Desktop.Presentation.DailyRules;

public partial class DailyRulesView
{
    public static readonly DependencyProperty PresentationProperty = DependencyProperty.Register(
        nameof(Presentation),
        typeof(DailyRulesPresentationModel),
        typeof(DailyRulesView)
    );

    public DailyRulesPresentationModel Presentation
    {
        get => (DailyRulesPresentationModel)GetValue(PresentationProperty);
        private set => SetValue(PresentationProperty, value);
    }

    public DailyRulesView()
    {
        InitializeComponent();
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        // Drops the old model first, because Attach does nothing while Presentation is set, then
        // rebuilds only if the view is loaded.
        DataContextChanged += (_, _) =>
        {
            Detach();
            if (IsLoaded)
                Attach();
        };
        KeyDown += OnKeyDown;
    }

    private void Attach()
    {
        if (Presentation is null && DataContext is DailyEntryRulesViewModel model)
            Presentation = new DailyRulesPresentationModel(model);
    }

    private void Detach()
    {
        Presentation?.Dispose();
        Presentation = null;
    }

    private void OnClose(object sender, RoutedEventArgs args)
    {
        // Using != false also returns when Presentation is null, so closing needs a model that is
        // not saving.
        if (Presentation?.Model.IsSaving != false)
            return;

        Window.GetWindow(this)?.Close();
    }

    private void OnKeyDown(object sender, KeyEventArgs args)
    {
        var presentation = Presentation;
        if (presentation is null)
            return;

        // Ctrl+S is marked handled even when the save command cannot run, which keeps the key from
        // reaching other handlers.
        if (args.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (presentation.Model.SaveCommand.CanExecute(null))
                presentation.Model.SaveCommand.Execute(null);
            args.Handled = true;
            return;
        }

        if (args.Key == Key.Escape && presentation.Model.IsSaving is false)
        {
            args.Handled = true;
            Window.GetWindow(this)?.Close();
        }
    }
}
