/*
 * Builds the grouped navigation menu, with every item sharing one navigate command, and tracks
 * which section is current. Selecting a section, or a CanExecuteChanged from the command,
 * refreshes every group against the current section and raises PropertyChanged for all properties.
 * The handler on the command keeps this object reachable until Dispose removes it.
 */
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Navigation;

/// <summary>
/// UI navigation descriptor. It never carries a ViewModel or page instance.
/// </summary>
public sealed class ReplacementNavigation : INotifyPropertyChanged, IDisposable
{
    private readonly ICommand _navigate;
    private ShellSection _section;
    public ReplacementNavigation(ICommand navigate)
    {
        _navigate = navigate ?? throw new ArgumentNullException(nameof(navigate));
        // This order is the menu order; each section appears in exactly one group, which
        // CurrentGroup relies on.
        Groups = new[]
        {
            Group(ReplacementText.Overview, Item(ShellSection.Dashboard, ReplacementText.Overview)),
            Group(ReplacementText.Messages,
                Item(ShellSection.Messages, ReplacementText.Outbox),
                Item(ShellSection.IncomingMessages, ReplacementText.Inbox)),
            Group(ReplacementText.Customers,
                Item(ShellSection.Accounts, ReplacementText.Accounts),
                Item(ShellSection.Groups, ReplacementText.Groups)),
            Group(ReplacementText.Automation,
                Item(ShellSection.Scheduler, ReplacementText.Scheduler),
                Item(ShellSection.AutoReply, ReplacementText.AutoReply),
                Item(ShellSection.SourceExchangeRates, ReplacementText.ExchangeRates)),
            Group(ReplacementText.TemplatesDocuments,
                Item(ShellSection.Templates, ReplacementText.Templates),
                Item(ShellSection.Documents, ReplacementText.Documents)),
            Group(ReplacementText.Reports,
                Item(ShellSection.Reports, ReplacementText.Reports)),
            Group(ReplacementText.System,
                Item(ShellSection.Provider, ReplacementText.Connection),
                Item(ShellSection.WorkerService, Cyrilia.WhatsApp.Desktop.Presentation.SystemAdministration.SystemText.WorkerTab),
                Item(ShellSection.Settings, Cyrilia.WhatsApp.Desktop.Presentation.SystemAdministration.SystemText.SystemTab)),
        };
        // Availability changes from the command refresh the groups and CanShowCurrent.
        _navigate.CanExecuteChanged += OnAvailabilityChanged;
        // Starts on Dashboard, which also runs the first Refresh.
        SelectSection(ShellSection.Dashboard);
    }

    public IReadOnlyList<NavigationGroup> Groups { get; }
    /// <summary>
    /// Throws InvalidOperationException if the current section is in no group.
    /// </summary>
    public NavigationGroup CurrentGroup => Groups.First(group => group.Items.Any(item => item.Section == _section));
    /// <summary>
    /// The command parameter is the section's enum name, e.g. "Dashboard".
    /// </summary>
    public bool CanShowCurrent => _navigate.CanExecute(_section.ToString());
    public event PropertyChangedEventHandler? PropertyChanged;

    public void SelectSection(ShellSection section)
    {
        // Only updates the markers; it does not execute the navigate command.
        _section = section;
        Refresh();
    }

    private NavigationItem Item(ShellSection section, string label) => new(section, label, _navigate);
    private static NavigationGroup Group(string label, params NavigationItem[] items) => new(label, items);
    private void OnAvailabilityChanged(object? sender, EventArgs args) => Refresh();
    private void Refresh()
    {
        foreach (var group in Groups)
        {
            group.Refresh(_section);
        }

        // A null property name tells bindings that every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    /// <summary>
    /// Removes the handler added in the constructor.
    /// </summary>
    public void Dispose() => _navigate.CanExecuteChanged -= OnAvailabilityChanged;
}
