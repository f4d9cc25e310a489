/*
 * Keyboard and focus code-behind for the collection editor; every handler acts only when
 * DataContext is a SchedulerCollectionsViewModel. Escape keeps the draft while a discard prompt is
 * pending and otherwise closes the editor. Ctrl+S saves when allowed, and Ctrl+N is swallowed.
 * Focus changes are deferred through the dispatcher until visibility has settled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Scheduling;

public partial class SchedulerCollectionsEditorView : UserControl
{
    public SchedulerCollectionsEditorView()
    {
        InitializeComponent();
    }

    private void OnEditorKeyDown(object sender, KeyEventArgs args)
    {
        if (DataContext is not SchedulerCollectionsViewModel model)
        {
            return;
        }
        if (args.Key == Key.Escape)
        {
            var command = model.PendingDiscard ? model.KeepCommand : model.CloseCommand;
            if (command.CanExecute(null))
            {
                command.Execute(null);
            }
            // Escape is marked handled even when the chosen command cannot execute.
            args.Handled = true;
            return;
        }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && args.Key is Key.S or Key.N)
        {
            if (args.Key == Key.S && model.SaveCommand.CanExecute(null))
            {
                model.SaveCommand.Execute(null);
            }
            // Both shortcuts are marked handled, including Ctrl+S when saving is not allowed.
            args.Handled = true;
        }
    }

    private void OnEditorVisible(object sender, DependencyPropertyChangedEventArgs args) =>
        Dispatcher.BeginInvoke(() =>
        {
            if (IsVisible && DataContext is SchedulerCollectionsViewModel { IsOpen: true })
            {
                CollectionName.Focus();
            }
        });

    /// <summary>
    /// While the discard prompt shows, Keep gets focus; once the prompt hides, focus returns to the
    /// name box.
    /// </summary>
    private void OnDiscardVisible(object sender, DependencyPropertyChangedEventArgs args) =>
        Dispatcher.BeginInvoke(() =>
        {
            if (!IsVisible || DataContext is not SchedulerCollectionsViewModel model)
            {
                return;
            }
            if (model.PendingDiscard)
            {
                KeepCollectionDraft.Focus();
            }
            else
            {
                CollectionName.Focus();
            }
        });
}
