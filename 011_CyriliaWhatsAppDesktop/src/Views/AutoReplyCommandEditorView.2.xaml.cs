/*
 * Code-behind for the auto-reply command editor; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class AutoReplyCommandEditorView : UserControl
{
    public AutoReplyCommandEditorView() => InitializeComponent();
}
