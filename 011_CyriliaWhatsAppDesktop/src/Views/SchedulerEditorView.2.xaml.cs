/*
 * Code-behind for the job editor control, whose handler closes the hosting window, if there is
 * one.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class SchedulerEditorView : UserControl
{
    public SchedulerEditorView()
    {
        InitializeComponent();
    }

    private void CloseEditor(object sender, RoutedEventArgs e) => Window.GetWindow(this)?.Close();
}
