/*
 * Template form control that fixes at construction whether it creates or edits. The parameterless
 * constructor chooses edit mode.
 */
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Views;

/// <summary>
/// Shared create and edit template form.
/// </summary>
public partial class LocalTemplateEditorView : UserControl
{
    public bool IsNew { get; }
    public bool IsEditing => !IsNew;

    public LocalTemplateEditorView() : this(isNew: false) { }

    public LocalTemplateEditorView(bool isNew)
    {
        IsNew = isNew;
        InitializeComponent();
    }
}
