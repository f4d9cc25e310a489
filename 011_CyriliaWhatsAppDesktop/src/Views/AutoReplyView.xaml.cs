/*
 * Auto-reply page code-behind. It loads the view model when the page loads and opens modal editor
 * windows. Service edits work on the object returned by CreateDraft, and the command list is
 * reloaded after the window closes. Delivery edits open the template binding editor for the tagged
 * producer once the window has loaded. Both windows come from EditorWindow and refuse to close
 * while their busy check returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class AutoReplyView : UserControl
{
    public AutoReplyView()
    {
        InitializeComponent();
    }

    private async void LoadPage(object sender, RoutedEventArgs e)
    {
        if (DataContext is AutoReplyViewModel viewModel)
        {
            await viewModel.EnsureLoadedAsync();
        }
    }

    private async void EditService(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AutoReplyViewModel viewModel
            || viewModel.IsBusy
            || sender is not Button { Tag: AutoReplyCommandEditor item })
        {
            return;
        }

        // The window edits the object CreateDraft returns, not the listed item itself.
        AutoReplyCommandEditor draft = item.CreateDraft();
        Window window = EditorWindow(
            "تعديل خدمة الرد الآلي",
            new AutoReplyCommandEditorView { DataContext = draft },
            () => draft.IsSaving);
        window.ShowDialog();
        // Runs after every close, whether or not anything was saved, so the list reflects the
        // stored commands.
        await viewModel.ReloadCommandsAsync();
    }

    private void EditDelivery(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AutoReplyViewModel { DeliverySettings: { } editor, IsBusy: false }
            || editor.IsBusy
            || sender is not Button { Tag: TemplateProducerOption source })
        {
            return;
        }

        Window window = EditorWindow(
            $"قالب إرسال الرد الآلي — {source.Name}",
            new TemplateBindingDialogView { DataContext = editor },
            () => editor.IsBusy);
        // The open is started from Loaded because ShowDialog blocks until the window closes; code
        // placed after it would run too late.
        window.Loaded += async (_, _) =>
            await editor.OpenEditorAsync(source);
        window.ShowDialog();
    }

    /// <summary>
    /// Builds an owned, centred window of at most 720×480, shrunk to the work area when smaller.
    /// The busy callback is checked on each close attempt and cancels the close while it returns
    /// true.
    /// </summary>
    private Window EditorWindow(
        string title,
        UserControl content,
        Func<bool> busy)
    {
        var window = new HandyControl.Controls.Window
        {
            Title = title,
            Content = content,
            Owner = Window.GetWindow(this),
            Width = Math.Min(720, SystemParameters.WorkArea.Width),
            Height = Math.Min(480, SystemParameters.WorkArea.Height),
            MinWidth = 520,
            MinHeight = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        window.Closing += (_, e) => e.Cancel = busy();
        return window;
    }
}
