/*
 * Code-behind that does nothing beyond building this control's XAML-declared content in its
 * constructor.
 */
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Cyrilia.WhatsApp.Desktop.Views;
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class TemplateSendView : UserControl
{
    public TemplateSendView()
    {
        InitializeComponent();
    }
}
