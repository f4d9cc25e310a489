/*
 * Opens a settings modal for a pressed provider group row or unlinked local group row, after
 * making that row the view model's selection. Each open is refused while a mutation is pending:
 * the model is busy, the provider list is loading, a member is saving, or delivery settings are
 * busy. The modal hosts a details view on the same model and cannot close while work or saves
 * remain. The page's load event calls EnsureLoadedAsync on the model.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Views;

public partial class GroupsView : UserControl
{
    public GroupsView()
    {
        InitializeComponent();
    }

    private async void LoadPage(object sender, RoutedEventArgs e)
    {
        if (DataContext is GroupsViewModel model)
            await model.EnsureLoadedAsync();
    }

    /// <summary>
    /// Sets the selection to the exact pressed provider row, then opens
    /// its modal. Both actions require no local/provider mutation in
    /// flight.
    /// </summary>
    private void OpenProviderDetails(object sender, RoutedEventArgs e)
    {
        // The Contains check skips a row that is no longer in the current list, so a stale button
        // cannot select a row that is gone.
        if (DataContext is not GroupsViewModel model ||
            HasPendingMutation(model) ||
            sender is not Button { Tag: ProviderGroupRow row } ||
            !model.ProviderGroups.Contains(row)) return;
        model.SelectedProviderGroup = row;
        OpenDetails(model, row.Name);
    }

    /// <summary>
    /// Sets the selection to the pressed unlinked local row, then opens
    /// its modal, unless a mutation is in flight.
    /// </summary>
    private void OpenLocalDetails(object sender, RoutedEventArgs e)
    {
        if (DataContext is not GroupsViewModel model || HasPendingMutation(model) ||
            sender is not Button { Tag: GroupRowEditor row } ||
            !model.UnlinkedGroups.Contains(row)) return;
        model.SelectedUnlinkedGroup = row;
        OpenDetails(model, row.GroupName);
    }

    private void OpenDetails(GroupsViewModel model, string title)
    {
        var window = new HandyControl.Controls.Window
        {
            Title = "إعدادات المجموعة — " + title,
            Content = new GroupDetailsView { DataContext = model },
            Owner = System.Windows.Window.GetWindow(this),
            Width = Math.Min(
                780, System.Windows.SystemParameters.WorkArea.Width),
            Height = Math.Min(
                650, System.Windows.SystemParameters.WorkArea.Height),
            MinWidth = 520,
            MinHeight = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Closing stays cancelled while the model is working, any member is saving or delivery
        // settings are busy. Null delivery settings count as not busy.
        window.Closing += (_, e) => e.Cancel = model.IsWorking ||
            model.Members.Any(x => x.IsSaving) ||
            (model.DeliverySettings?.IsBusy ?? false);
        window.ShowDialog();
    }

    private static bool HasPendingMutation(GroupsViewModel model) =>
        model.IsBusy || model.IsProviderListLoading ||
        model.Members.Any(x => x.IsSaving) ||
        (model.DeliverySettings?.IsBusy ?? false);
}
