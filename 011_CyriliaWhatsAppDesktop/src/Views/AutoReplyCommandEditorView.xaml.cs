/*
 * Code-behind that only loads its XAML; AutoReplyView sets a command draft as its DataContext.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class AutoReplyCommandEditorView : UserControl
{
    public AutoReplyCommandEditorView()
    {
        InitializeComponent();
    }
}
