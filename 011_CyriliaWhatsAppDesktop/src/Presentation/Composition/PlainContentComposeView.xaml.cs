/*
 * Code-behind for the plain-content compose view, which only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Composition
{
    public partial class PlainContentComposeView : UserControl
    {
        public PlainContentComposeView() => InitializeComponent();
    }
}
