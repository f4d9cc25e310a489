/*
 * Opens a template-binding dialog for a producer key or a group. It asks the editor for matching
 * producer sources and shows a message when none come back. Otherwise it builds a window with a
 * source picker above a TemplateBindingDialogView, both bound to the same editor. The editor opens
 * the first source when the window loads and reopens whenever another source is picked, and the
 * window cannot close while the editor is busy.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Desktop.Presentation.Shell;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Views;

public static class ContextualTemplateDialog
{
    public static async Task ShowAsync(
        FrameworkElement owner,
        TemplateBindingEditorViewModel editor,
        Application.Messaging.TemplateProducerKey key,
        string title)
    {
        // A busy editor makes the call return without showing anything.
        if (editor.IsBusy)
        {
            return;
        }

        IReadOnlyList<TemplateProducerOption> sources =
            await editor.FindProducerSourcesAsync(key);
        ShowResolved(owner, editor, sources, title);
    }

    public static async Task ShowForGroupAsync(
        FrameworkElement owner,
        TemplateBindingEditorViewModel editor,
        long groupId,
        string title)
    {
        if (editor.IsBusy)
        {
            return;
        }

        IReadOnlyList<TemplateProducerOption> sources =
            await editor.FindGroupSourcesAsync(groupId);
        ShowResolved(owner, editor, sources, title);
    }

    private static void ShowResolved(
        FrameworkElement owner,
        TemplateBindingEditorViewModel editor,
        IReadOnlyList<TemplateProducerOption> sources,
        string title)
    {
        // An empty source list ends here; the message uses the editor's error text when there is
        // one and the fixed text otherwise.
        if (sources.Count == 0)
        {
            ApplicationMessageBox.Show(
                editor.Error ?? "تعذر تحميل إعداد القالب.",
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                MessageBoxResult.None);
            return;
        }

        // Making the editor the grid's DataContext lets both the picker's CanEdit binding and the
        // inner dialog view resolve against it. Row 0 auto-sizes for the picker, and row 1 takes
        // the remaining height.
        var content = new Grid { DataContext = editor };
        content.RowDefinitions.Add(new() { Height = GridLength.Auto });
        content.RowDefinitions.Add(new());
        // With a single source the picker is collapsed, yet it still selects index 0, so Loaded
        // opens that source.
        var picker = new ComboBox
        {
            ItemsSource = sources,
            DisplayMemberPath = nameof(TemplateProducerOption.DisplayName),
            SelectedIndex = 0,
            Margin = new(20, 12, 20, 0),
            FlowDirection = FlowDirection.RightToLeft,
            Visibility = sources.Count > 1
                ? Visibility.Visible
                : Visibility.Collapsed,
        };
        picker.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(TemplateBindingEditorViewModel.CanEdit)));
        content.Children.Add(picker);
        var dialog = new TemplateBindingDialogView();
        Grid.SetRow(dialog, 1);
        content.Children.Add(dialog);
        var window = new HandyControl.Controls.Window
        {
            Title = title,
            Content = content,
            Owner = Window.GetWindow(owner),
            Width = Math.Min(760, SystemParameters.WorkArea.Width),
            Height = Math.Min(520, SystemParameters.WorkArea.Height),
            MinWidth = 520,
            MinHeight = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // The flag keeps SelectionChanged from opening a source before Loaded has opened the
        // initial one, so the first open always comes from Loaded.
        var loaded = false;
        window.Loaded += async (_, _) => { loaded = true; await editor.OpenEditorAsync((TemplateProducerOption)picker.SelectedItem); };
        picker.SelectionChanged += async (_, _) =>
        {
            if (loaded && picker.SelectedItem is TemplateProducerOption source)
            {
                await editor.OpenEditorAsync(source);
            }
        };
        // Closing is cancelled while the editor is busy, for example during an open started by
        // Loaded or by a selection change.
        window.Closing += (_, e) => e.Cancel = editor.IsBusy;
        window.ShowDialog();
    }
}
