/*
 * Code-behind for the groups page. It loads the GroupsViewModel when the page loads, then opens a
 * modal settings window for a provider or local group picked by a row button. Opening is refused
 * while any save, list load or delivery-settings operation is pending, and the window refuses to
 * close while the shared model is still working.
 */
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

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

    private void OpenProviderDetails(object sender, RoutedEventArgs e)
    {
        // The button's Tag must still be in the current list, so a row that was refreshed away is
        // ignored.
        if (DataContext is not GroupsViewModel model || HasPendingMutation(model)
            || sender is not Button { Tag: ProviderGroupRow group } || !model.ProviderGroups.Contains(group))
            return;
        model.SelectedProviderGroup = group;
        OpenDetails(model, group.Name);
    }

    private void OpenLocalDetails(object sender, RoutedEventArgs e)
    {
        if (DataContext is not GroupsViewModel model || HasPendingMutation(model)
            || sender is not Button { Tag: GroupRowEditor group } || !model.UnlinkedGroups.Contains(group))
            return;
        model.SelectedUnlinkedGroup = group;
        OpenDetails(model, group.GroupName);
    }

    private void OpenDetails(GroupsViewModel model, string title)
    {
        // The dialog reuses this page's model, so the selection set just before the call decides
        // its content. Size is capped by the work area: a work area 600 high gives Height 600
        // instead of 650.
        var dialog = new Window
        {
            Title = $"إعدادات المجموعة — {title}",
            Content = new GroupDetailsView { DataContext = model },
            Owner = Window.GetWindow(this),
            Width = Math.Min(780, SystemParameters.WorkArea.Width),
            Height = Math.Min(650, SystemParameters.WorkArea.Height),
            MinWidth = 520, MinHeight = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Cancelling Closing while the model works, a member saves or the delivery settings are
        // busy keeps the dialog open until that operation ends.
        dialog.Closing += delegate(object? dialogSender, CancelEventArgs e)
        {
            var dialogModel = model;
            e.Cancel = dialogModel.IsWorking || dialogModel.Members.Any(member => member.IsSaving)
                || dialogModel.DeliverySettings is { IsBusy: true };
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// The same busy checks that block closing also block opening, plus the provider list load.
    /// </summary>
    private static bool HasPendingMutation(GroupsViewModel model) =>
        model.IsBusy || model.IsProviderListLoading || model.Members.Any(x => x.IsSaving)
        || model.DeliverySettings is { IsBusy: true };
}
