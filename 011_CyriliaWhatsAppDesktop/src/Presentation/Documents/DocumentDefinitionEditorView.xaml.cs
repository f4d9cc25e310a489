/*
 * Code-behind for the document definition editor view; it only loads its markup-defined content
 * and holds no other logic.
 */
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Documents;

public partial class DocumentDefinitionEditorView : UserControl,System.Windows.Markup.IComponentConnector
{
    public DocumentDefinitionEditorView()
    {
        InitializeComponent();
    }
}
