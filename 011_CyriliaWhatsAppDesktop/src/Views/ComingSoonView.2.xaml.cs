/*
 * Code-behind for the placeholder view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class ComingSoonView : UserControl
{
    public ComingSoonView() => InitializeComponent();
}
