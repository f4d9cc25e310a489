/*
 * Code-behind that opens the scheduled-job dialogs from the scheduler list, using the view model
 * in its DataContext. The new and edit handlers run the view model's command first, then show a
 * modal editor window bound to the same view model instance. The template handler opens a dialog
 * keyed to the clicked row's job id. The edit and template handlers return early while the view
 * model is busy.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class SchedulerView : UserControl
{
    public SchedulerView()
    {
        InitializeComponent();
    }

    private void NewJob(object sender, RoutedEventArgs e)
    {
        if (DataContext is SchedulerViewModel model && model.NewCommand.CanExecute(null))
        {
            model.NewCommand.Execute(null);
            ShowEditor(model);
        }
    }

    private void EditJob(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SchedulerViewModel viewModel
            || viewModel.IsBusy
            || sender is not FrameworkElement { DataContext: ScheduledJobRowViewModel row })
            return;

        // Selected is set before CanExecute is checked, so the clicked row stays selected even
        // when the edit is refused.
        viewModel.Selected = row;
        if (!viewModel.EditCommand.CanExecute(null))
            return;

        viewModel.EditCommand.Execute(null);
        ShowEditor(viewModel);
    }

    private void ShowEditor(SchedulerViewModel model)
    {
        var window = new Window
        {
            Title = "إعداد المهمة المجدولة",
            Owner = Window.GetWindow(this),
            Width = Math.Min(680, SystemParameters.WorkArea.Width),
            Height = Math.Min(650, SystemParameters.WorkArea.Height),
            MinWidth = 500,
            MinHeight = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new SchedulerEditorView { DataContext = model }
        };

        // Closing is cancelled while the view model is busy, so the dialog cannot be dismissed
        // mid-operation.
        window.Closing += (_, args) => args.Cancel = model.IsBusy;
        window.ShowDialog();
    }

    private async void OpenJobTemplate(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SchedulerViewModel viewModel
            || viewModel.IsBusy
            || viewModel.DeliverySettings is null
            || sender is not FrameworkElement { DataContext: ScheduledJobRowViewModel row })
            return;

        await ContextualTemplateDialog.ShowAsync(
            this,
            viewModel.DeliverySettings,
            new TemplateProducerKey(TemplateProducerKind.ScheduledJob, row.Id),
            "قالب المهمة — " + row.Name);
    }
}
