/*
 * Code-behind for the outbox filter panel, which only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Outbox;

public partial class OutboxFiltersView : UserControl
{
    public OutboxFiltersView() => InitializeComponent();
}
