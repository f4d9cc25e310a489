using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

/// <summary>
/// Closes the modal editor when the operator cancels explicitly.
/// </summary>
public partial class SchedulerEditorView : UserControl
{
    public SchedulerEditorView() => InitializeComponent();

    /// <summary>
    /// GetWindow returns null when the view is not hosted, and then nothing closes.
    /// </summary>
    private void CloseEditor(object sender, RoutedEventArgs e) =>
        Window.GetWindow(this)?.Close();
}
