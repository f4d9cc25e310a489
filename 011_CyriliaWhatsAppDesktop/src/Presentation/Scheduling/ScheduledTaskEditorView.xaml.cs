/*
 * Lets Escape close the editor by running the presentation model's close command, when the data
 * context is that model.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Scheduling;

public partial class ScheduledTaskEditorView : UserControl
{
    public ScheduledTaskEditorView()
    {
        InitializeComponent();
    }

    private void OnKeyDown(object sender, KeyEventArgs args)
    {
        if (args.Key != Key.Escape || DataContext is not ScheduledTasksPresentationModel model)
        {
            return;
        }

        // Escape is marked handled only when the command can run.
        if (model.CloseCommand.CanExecute(null))
        {
            args.Handled = true;
            model.CloseCommand.Execute(null);
        }
    }
}
