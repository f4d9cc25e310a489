/*
 * Code-behind for a WPF user control that only loads its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.DailyRules;

public partial class DailyRulesEditorView : UserControl
{
    public DailyRulesEditorView() => InitializeComponent();
}
