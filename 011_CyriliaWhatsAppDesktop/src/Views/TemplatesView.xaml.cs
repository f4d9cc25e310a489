/*
 * Code-behind for the templates screen that passes UI events to the TemplatesViewModel held in
 * DataContext. Loading the page starts the main load, and switching to the second tab loads local
 * templates when that tab is shown. The edit buttons open modal windows centered on the owner
 * window. None of these windows can close while its view model reports busy. After a delivery edit
 * dialog returns, the overview is reloaded.
 */
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class TemplatesView : UserControl
{
    public TemplatesView()
    {
        InitializeComponent();
    }

    private async void LoadPage(object sender, RoutedEventArgs e)
    {
        if (DataContext is TemplatesViewModel model)
            await model.EnsureLoadedAsync();
    }

    private async void SelectTemplateTab(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors nested inside the tabs, so this only reacts
        // when the TabControl itself raised the event; otherwise a pick in an inner list would
        // trigger loads.
        if (!ReferenceEquals(e.OriginalSource, sender))
            return;
        // Index 1 is the second tab, so local templates are loaded only when that tab is opened.
        if (sender is TabControl { SelectedIndex: 1 }
            && DataContext is TemplatesViewModel model)
        {
            await model.EnsureLocalTemplatesLoadedAsync();
        }
    }

    private async void EditDelivery(object sender, RoutedEventArgs e)
    {
        // Bails out when there is no delivery settings editor, when the button's Tag is not a
        // producer option, or when the editor is busy, so a second dialog cannot start during
        // work.
        if (DataContext is not TemplatesViewModel { DeliverySettings: { } editor }
            || sender is not Button { Tag: Application.Ports.TemplateProducerOption source }
            || editor.IsBusy)
        {
            return;
        }

        var view = new TemplateBindingDialogView { DataContext = editor };
        var window = EditorWindow("تعديل قالب الإرسال", view, () => editor.IsBusy, 720, 480);
        // Starting the fetch from Loaded lets the window appear first, with its busy close guard
        // already attached.
        window.Loaded += async (_, _) => await editor.OpenEditorAsync(source);
        window.ShowDialog();
        // ShowDialog blocks until the window closes, so this refresh runs only after editing ends.
        await editor.LoadOverviewAsync();
    }

    private void CreateLocal(object sender, RoutedEventArgs e) => OpenLocalEditor(true);
    private void EditLocal(object sender, RoutedEventArgs e) => OpenLocalEditor(false);

    private void OpenLocalEditor(bool create)
    {
        // Editing needs a selected template; creating does not.
        if (DataContext is not TemplatesViewModel model
            || model.IsBusy
            || (!create && !model.HasSelection))
        {
            return;
        }

        model.BeginLocalEditor(create);
        var view = new LocalTemplateEditorView(create) { DataContext = model };
        EditorWindow(create ? "قالب نصي جديد" : "تعديل القالب النصي",
            view, () => model.IsBusy, 900, 700).ShowDialog();
    }

    private Window EditorWindow(string title, UserControl content, Func<bool> busy,
        double width, double height)
    {
        var window = new HandyControl.Controls.Window
        {
            Title = title,
            Content = content,
            Owner = Window.GetWindow(this),
            Width = Math.Min(width, SystemParameters.WorkArea.Width),
            Height = Math.Min(height, SystemParameters.WorkArea.Height),
            MinWidth = 520,
            MinHeight = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // While busy() returns true, every close attempt is cancelled, so the window stays open
        // during an operation.
        window.Closing += (_, e) => e.Cancel = busy();
        return window;
    }
}
