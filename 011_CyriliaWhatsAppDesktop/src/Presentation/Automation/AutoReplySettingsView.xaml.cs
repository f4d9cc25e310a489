/*
 * Code-behind for the auto-reply settings control; it only loads its markup-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Automation;

public partial class AutoReplySettingsView : UserControl
{
    public AutoReplySettingsView()
    {
        InitializeComponent();
    }
}
