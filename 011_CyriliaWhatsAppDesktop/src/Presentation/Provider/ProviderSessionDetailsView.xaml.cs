/*
 * Code-behind for a WPF user control; its constructor only loads the XAML-defined layout through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider;

public partial class ProviderSessionDetailsView : UserControl
{
    public ProviderSessionDetailsView() => InitializeComponent();
}
