/*
 * Opens a modal template-binding editor for a producer key or a group: each entry point fetches
 * candidate sources from the editor view model, then ShowResolved builds the window in code, with
 * an optional source picker above a TemplateBindingDialogView that shares the view model. Loading
 * the window or changing the picker opens the chosen source, and closing is refused while busy.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Controls.Primitives;

namespace Cyrilia.WhatsApp.Desktop.Views;

public static class ContextualTemplateDialog
{
    public static async Task ShowAsync(
        FrameworkElement owner,
        TemplateBindingEditorViewModel editor,
        Cyrilia.WhatsApp.Application.Messaging.TemplateProducerKey key,
        string title)
    {
        // Does nothing while the editor is busy.
        if (editor.IsBusy)
            return;

        var sources = await editor.FindProducerSourcesAsync(key)
            .ConfigureAwait(true);

        ShowResolved(owner, editor, sources, title);
    }

    public static async Task ShowForGroupAsync(
        FrameworkElement owner,
        TemplateBindingEditorViewModel editor,
        long groupId,
        string title)
    {
        if (editor.IsBusy)
            return;

        var sources = await editor.FindGroupSourcesAsync(groupId)
            .ConfigureAwait(true);

        ShowResolved(owner, editor, sources, title);
    }

    private static void ShowResolved(
        FrameworkElement owner,
        TemplateBindingEditorViewModel editor,
        IReadOnlyList<Cyrilia.WhatsApp.Application.Ports.TemplateProducerOption> sources,
        string title)
    {
        // With no sources there is nothing to edit, so the editor's Error text is shown if set,
        // otherwise a fixed fallback message.
        if (sources.Count == 0)
        {
            _ = MessageBox.Show(
                editor.Error ?? "تعذر تحميل إعداد القالب.",
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var root = new Grid { DataContext = editor };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());

        // Starts on the first source and is collapsed when there is exactly one, so that source
        // opens without any choice.
        var picker = new ComboBox
        {
            ItemsSource = sources,
            DisplayMemberPath = nameof(TemplateProducerOption.DisplayName),
            SelectedIndex = 0,
            Margin = new Thickness(20, 12, 20, 0),
            FlowDirection = FlowDirection.RightToLeft,
            Visibility = sources.Count > 1
                ? Visibility.Visible
                : Visibility.Collapsed
        };
        // Disabled whenever CanEdit is false on the editor, which the binding finds through the
        // root grid's DataContext.
        picker.SetBinding(
            UIElement.IsEnabledProperty,
            new Binding(nameof(TemplateBindingEditorViewModel.CanEdit)));
        root.Children.Add(picker);

        var editorView = new TemplateBindingDialogView();
        Grid.SetRow(editorView, 1);
        root.Children.Add(editorView);

        var window = new Window
        {
            Title = title,
            Content = root,
            Owner = Window.GetWindow(owner),
            Width = Math.Min(760, SystemParameters.WorkArea.Width),
            Height = Math.Min(520, SystemParameters.WorkArea.Height),
            MinWidth = 520,
            MinHeight = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // Picker changes before the window has loaded are ignored; the Loaded handler then opens
        // whichever source is selected.
        var loaded = false;
        window.Loaded += async (_, _) =>
        {
            loaded = true;
            await editor.OpenEditorAsync((TemplateProducerOption)picker.SelectedItem)
                .ConfigureAwait(true);
        };

        picker.SelectionChanged += async (_, _) =>
        {
            if (loaded && picker.SelectedItem is TemplateProducerOption selected)
                await editor.OpenEditorAsync(selected).ConfigureAwait(true);
        };

        // Closing is cancelled while the editor is busy; ShowDialog blocks until the window
        // actually closes.
        window.Closing += (_, e) => e.Cancel = editor.IsBusy;
        _ = window.ShowDialog();
    }
}
