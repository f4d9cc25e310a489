/*
 * Code-behind whose constructor only loads the control's XAML layout through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider;

public partial class ProviderRouteEditor : UserControl
{
    public ProviderRouteEditor() => InitializeComponent();
}
