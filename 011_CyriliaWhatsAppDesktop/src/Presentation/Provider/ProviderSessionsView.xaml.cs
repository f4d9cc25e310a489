/*
 * Code-behind for the sessions WPF user control; its constructor only calls InitializeComponent to
 * build the XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Cyrilia.WhatsApp.Provider.Abstractions;
using Cyrilia.WhatsApp.Provider.Belritra;
using Serilog;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider;

public partial class ProviderSessionsView : UserControl
{
    public ProviderSessionsView() => InitializeComponent();
}
