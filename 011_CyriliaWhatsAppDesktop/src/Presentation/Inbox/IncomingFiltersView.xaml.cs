/*
 * Handles the inbox filter controls: each button writes values into IncomingMessagesViewModel and
 * then runs its apply-filters command. Handlers do nothing when the DataContext is not that model
 * or while it is loading, so filters are not changed mid-load.
 */
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Inbox;

/// <summary>Essential and advanced incoming message filters.</summary>
public partial class IncomingFiltersView : UserControl
{
    public IncomingFiltersView() => InitializeComponent();

    /// <summary>
    /// Leaves the decision to the command's CanExecute; when it refuses, the changed values stay
    /// unapplied.
    /// </summary>
    private void Apply()
    {
        if (DataContext is IncomingMessagesViewModel model && model.ApplyFiltersCommand.CanExecute(null))
        {
            model.ApplyFiltersCommand.Execute(null);
        }
    }

    private void OnClear(object sender, RoutedEventArgs args)
    {
        if (DataContext is not IncomingMessagesViewModel model || model.IsLoading)
        {
            return;
        }

        model.FilterSender = string.Empty;
        model.FilterConversation = string.Empty;
        model.FilterEventId = string.Empty;
        model.FilterFromDate = null;
        model.FilterToDate = null;
        // Index 0 is taken as the reset state; an empty StateFilterOptions list would throw here.
        model.SelectedStateFilter = model.StateFilterOptions[0];
        Apply();
    }

    private void OnToday(object sender, RoutedEventArgs args)
    {
        if (DataContext is not IncomingMessagesViewModel model || model.IsLoading)
        {
            return;
        }
        // Equal local dates restrict the filter to the current day.
        model.FilterFromDate = DateTime.Today;
        model.FilterToDate = DateTime.Today;
        Apply();
    }

    private void OnAllDates(object sender, RoutedEventArgs args)
    {
        if (DataContext is not IncomingMessagesViewModel model || model.IsLoading)
        {
            return;
        }
        model.FilterFromDate = null;
        model.FilterToDate = null;
        Apply();
    }

    private void OnSearchKey(object sender, KeyEventArgs args)
    {
        // Only a plain Enter applies; Enter with any modifier passes through.
        if (args.Key != Key.Return || Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }
        Apply();
        // Marks the key handled so it goes no further.
        args.Handled = true;
    }
}
