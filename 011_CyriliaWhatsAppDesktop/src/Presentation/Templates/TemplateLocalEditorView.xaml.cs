using System;
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Templates;

/// <summary>The local template editor: the existing or initial text, placeholder tokens to insert,
/// and the save button.</summary>
public partial class TemplateLocalEditorView : UserControl
{
    /// <summary>Creates the view.</summary>
    public TemplateLocalEditorView() => InitializeComponent();

    /// <summary>Inserts the clicked placeholder token at the editor's caret, replacing any selection
    /// and leaving the caret just after it.</summary>
    private void OnInsertToken(object sender, RoutedEventArgs args)
    {
        if (DataContext is not TemplateLocalSession session
            || sender is not Button { Content: string token }) return;
        var target = session.IsNew ? InitialText : ExistingText;
        // The selection is captured before the session replaces the bound text.
        var start = target.SelectionStart;
        var length = target.SelectionLength;
        session.InsertToken(token, start, length);
        // Focus returns to the box so typing continues after the token.
        target.Focus();
        // Clamped so the caret never passes the end. For example, start 4 plus a 6-character token
        // gives 10 only if the text is that long.
        target.CaretIndex = Math.Min(start + token.Length, target.Text.Length);
    }
}
