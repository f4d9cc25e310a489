/*
 * Loads its XAML and has no behaviour of its own.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class ComingSoonView : UserControl
{
    public ComingSoonView()
    {
        InitializeComponent();
    }
}
