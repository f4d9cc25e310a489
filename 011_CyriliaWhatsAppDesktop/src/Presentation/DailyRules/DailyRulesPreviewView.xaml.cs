/*
 * Code-behind for a WPF user control; its constructor only loads the XAML-defined content.
 */
using System.Windows.Controls;

#nullable disable

namespace Cyrilia.WhatsApp.Desktop.Presentation.DailyRules;

public partial class DailyRulesPreviewView : UserControl
{
    public DailyRulesPreviewView()
    {
        InitializeComponent();
    }
}
