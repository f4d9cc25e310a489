/*
 * Code-behind for the reporting view; the constructor only loads its markup.
 */
using System.Windows.Controls;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Views;

/// <summary>
/// Reporting workstation surface.
/// </summary>
public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
    }
}
