/*
 * User control set at construction as a new-template form or, by default, an editor of an existing
 * one.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;
public partial class LocalTemplateEditorView : UserControl
{
    public bool IsNew { get; }
    public bool IsEditing => !IsNew;
    public LocalTemplateEditorView() : this(false) { }
    public LocalTemplateEditorView(bool isNew)
    {
        IsNew = isNew;
        InitializeComponent();
    }
}
