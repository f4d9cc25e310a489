/*
 * Code-behind for the documents control that only runs InitializeComponent.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class DocumentsView : UserControl
{
    public DocumentsView()
    {
        InitializeComponent();
    }
}
