/*
 * Code-behind for a user control that only loads its XAML and exposes NavigationCommand, a
 * dependency property with no default value, so it is null until set or bound.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Shell;

/// <summary>
/// Service status feedback with a navigation command for its actions.
/// </summary>
public partial class ServiceStatusStrip : UserControl
{
    public static readonly DependencyProperty NavigationCommandProperty = DependencyProperty.Register(nameof(NavigationCommand), typeof(ICommand), typeof(ServiceStatusStrip));
    public ICommand NavigationCommand { get => (ICommand)GetValue(NavigationCommandProperty); set => SetValue(NavigationCommandProperty, value); }
    public ServiceStatusStrip() => InitializeComponent();
}
