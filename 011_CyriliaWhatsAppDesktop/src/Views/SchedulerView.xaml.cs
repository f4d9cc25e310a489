using System.Windows;
using System.Windows.Controls;
using HandyControl.Controls;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class SchedulerView : UserControl
{
    public SchedulerView() => InitializeComponent();

    private void NewJob(object sender, RoutedEventArgs e)
    {
        // Opening the editor without New having run would show the previous selection's values.
        if (DataContext is not SchedulerViewModel model || !model.NewCommand.CanExecute(null)) return;
        // Show only after the VM supplies deterministic defaults; cancellation never persists them.
        model.NewCommand.Execute(null);
        ShowEditor(model);
    }

    private void RunJobNow(object sender, RoutedEventArgs e)
    {
        // While busy, Selected is left untouched so a running operation keeps its target.
        if (DataContext is not SchedulerViewModel model || model.IsBusy ||
            sender is not FrameworkElement { DataContext: ScheduledJobRowViewModel job })
            return;
        // The visible action owns its grid row; do not silently run a stale prior selection.
        model.Selected = job;
        if (model.RunNowCommand.CanExecute(null)) model.RunNowCommand.Execute(null);
    }

    private void EditJob(object sender, RoutedEventArgs e)
    {
        if (DataContext is not SchedulerViewModel model || model.IsBusy ||
            sender is not FrameworkElement { DataContext: ScheduledJobRowViewModel job })
            return;
        // Operators act from the row they see; never let a stale grid cursor redirect the action.
        model.Selected = job;
        // Selection has already moved to this row even if editing is refused here.
        if (!model.EditCommand.CanExecute(null)) return;
        model.EditCommand.Execute(null);
        ShowEditor(model);
    }

    private void ShowEditor(SchedulerViewModel model)
    {
        var window = new HandyControl.Controls.Window
        {
            Title = "إعداد المهمة المجدولة",
            // A modal scheduler editor must be able to grow with long form
            // fields while still fitting a compact desktop, so its size is
            // bounded by the monitor's real work area.  The body remains
            // independently scrollable inside the client area.
            Owner = System.Windows.Window.GetWindow(this),
            Width = Math.Min(680, SystemParameters.WorkArea.Width),
            Height = Math.Min(650, SystemParameters.WorkArea.Height),
            MinWidth = 500,
            MinHeight = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new SchedulerEditorView { DataContext = model }
        };
        // Any close, including the editor's Cancel button, is refused while the model is busy.
        window.Closing += (_, args) => args.Cancel = model.IsBusy;
        window.ShowDialog();
    }

    private async void OpenJobTemplate(object sender, RoutedEventArgs e)
    {
        // Needs delivery settings and an idle model. The template is keyed by job Id, so each job
        // owns a separate template.
        if (DataContext is not SchedulerViewModel { IsBusy: false } model ||
            model.DeliverySettings is null || sender is not FrameworkElement
            { DataContext: ScheduledJobRowViewModel job }) return;
        await ContextualTemplateDialog.ShowAsync(
            this, model.DeliverySettings,
            new TemplateProducerKey(TemplateProducerKind.ScheduledJob, job.Id),
            "قالب المهمة — " + job.Name);
    }
}
