/*
 * Code-behind for the compose review view. Its one handler asks the user to confirm before
 * abandoning the draft, and runs the abandon command only when the user answers Yes.
 */
using System.Windows;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Desktop.Presentation.Shell;
namespace Cyrilia.WhatsApp.Desktop.Presentation.Composition;
public sealed record ComposeReviewRow(string Label, string Value);
public partial class ComposeReviewView
{
    public ComposeReviewView()
    {
        InitializeComponent();
    }
    private void AbandonClicked(object sender, RoutedEventArgs args)
    {
        // CanExecute is checked before the dialog, so no question appears when abandoning is not
        // allowed.
        if (DataContext is MessageComposePresentationModel model
            && model.Source.AbandonComposerCommand.CanExecute(null)
            && ApplicationMessageBox.Show(Window.GetWindow(this), ComposeText.AbandonWarning,
                ComposeText.AbandonTitle, MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.None) == MessageBoxResult.Yes)
        {
            model.Source.AbandonComposerCommand.Execute(null);
        }
    }
}
