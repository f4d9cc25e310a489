/*
 * Code-behind for the auto-reply page. It loads the view model when the page loads and opens modal
 * windows to edit a service command or a delivery template. Both windows come from EditorWindow,
 * which refuses to close while a supplied busy check returns true.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class AutoReplyView : UserControl
{
    public AutoReplyView() => InitializeComponent();

    private async void LoadPage(object sender, RoutedEventArgs e)
    {
        if (DataContext is AutoReplyViewModel model) await model.EnsureLoadedAsync();
    }

    private async void EditService(object sender, RoutedEventArgs e)
    {
        if (DataContext is not AutoReplyViewModel model || model.IsBusy || (sender as Button)?.Tag is not AutoReplyCommandEditor source) return;
        // The dialog edits a draft copy, not the row itself.
        var editor = source.CreateDraft();
        EditorWindow("تعديل خدمة الرد الآلي", new AutoReplyCommandEditorView { DataContext = editor }, () => editor.IsSaving).ShowDialog();
        // The command list is reloaded after every close, whether or not the draft was saved.
        await model.ReloadCommandsAsync();
    }

    private void EditDelivery(object sender, RoutedEventArgs e)
    {
        // The delivery settings editor must exist and not be busy, and the tag must be a template
        // producer option.
        if (DataContext is not AutoReplyViewModel model || model.DeliverySettings is not { IsBusy: false } editor || model.IsBusy || (sender as Button)?.Tag is not TemplateProducerOption source) return;
        var window = EditorWindow("قالب إرسال الرد الآلي — " + source.Name, new TemplateBindingDialogView { DataContext = editor }, () => editor.IsBusy);
        // Loading the selected producer starts once the window is shown, so the dialog is visible
        // while it loads.
        window.Loaded += async delegate { await editor.OpenEditorAsync(source); };
        window.ShowDialog();
    }

    /// <summary>
    /// The busy function is called on each close attempt, so it reads the current state rather than
    /// the state at creation.
    /// </summary>
    private Window EditorWindow(string title, UserControl content, Func<bool> busy)
    {
        var window = new Window
        {
            Title = title,
            Content = content,
            Owner = Window.GetWindow(this),
            Width = Math.Min(720, SystemParameters.WorkArea.Width),
            Height = Math.Min(480, SystemParameters.WorkArea.Height),
            MinWidth = 520,
            MinHeight = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        window.Closing += delegate(object _, CancelEventArgs e) { e.Cancel = busy(); };
        return window;
    }
}
