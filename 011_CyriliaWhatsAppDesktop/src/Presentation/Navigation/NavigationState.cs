/*
 * Builds the navigation sidebar's state from groups of sections, where each item is tied to a
 * command whose CanExecute, given the section's enum name, decides whether the item is available.
 * A group opens its first available item. Refresh, given the current section, marks the group and
 * its items as selected and raises change notifications so bindings re-read selection,
 * availability and command state.
 */
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Navigation;

public sealed class NavigationGroup : INotifyPropertyChanged
{
    /// <summary>
    /// IconPath reads Items[0], so a group needs at least one item; OpenCommand is enabled while
    /// any item is available.
    /// </summary>
    public NavigationGroup(string label, IReadOnlyList<NavigationItem> items)
    {
        Label = label;
        Items = items;
        OpenCommand = new RelayCommand(_ => OpenFirstAvailable(), _ => Items.Any(item => item.IsAvailable));
    }
    public string Label { get; }

    /// <summary>
    /// Navigation exposes a semantic glyph per section, independent of localization.
    /// </summary>
    public string IconPath => Items[0].Section switch
    {
        ShellSection.Dashboard => "M3,3H9V9H3Z M11,3H17V7H11Z M11,9H17V17H11Z M3,11H9V17H3Z",
        ShellSection.Messages => "M3,4.5H17V13.5H8.5L5,16.5V13.5H3Z",
        ShellSection.Accounts => "M10.5,7A3,3 0 1 1 4.5,7A3,3 0 1 1 10.5,7 M2.5,17C2.5,10 12.5,10 12.5,17 M13.5,4.3A3,3 0 0 1 13.5,9.7 M15,12.3Q18,14 18,17",
        ShellSection.Scheduler => "M17,10A7,7 0 1 1 3,10A7,7 0 1 1 17,10 M10,6V10L13,12",
        ShellSection.Templates => "M5,2.5H12L15.5,6V17.5H5Z M12,2.5V6H15.5 M8,10H12.5 M8,13H12.5",
        ShellSection.Reports => "M3,17H17 M6,14V9.5 M10,14V5 M14,14V10.5",
        _ => "M3,5H7 M11,5H17 M3,10H12 M16,10H17 M3,15H6 M10,15H17 M11,5A2,2 0 1 1 7,5A2,2 0 1 1 11,5 M16,10A2,2 0 1 1 12,10A2,2 0 1 1 16,10 M10,15A2,2 0 1 1 6,15A2,2 0 1 1 10,15",
    };
    public IReadOnlyList<NavigationItem> Items { get; }
    public RelayCommand OpenCommand { get; }
    public bool IsSelected { get; private set; }
    private void OpenFirstAvailable()
    {
        // Items are tried in list order, and if none is available nothing runs.
        var target = Items.FirstOrDefault(item => item.IsAvailable);
        target?.Command.Execute(target.Parameter);
    }
    internal void Refresh(ShellSection section)
    {
        // The group counts as selected when any of its items matches the section.
        IsSelected = Items.Any(item => item.Section == section);
        foreach (var item in Items) item.Refresh(section);
        // Availability comes from the items' own commands, which do not notify through this group,
        // so the enabled state of OpenCommand is re-queried here.
        OpenCommand.RaiseCanExecuteChanged();
        // A null property name tells bindings that every property of the group may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class NavigationItem : INotifyPropertyChanged
{
    public NavigationItem(ShellSection section, string label, ICommand command) { Section = section; Label = label; Command = command; }
    public ShellSection Section { get; }
    public string Label { get; }
    public ICommand Command { get; }
    /// <summary>
    /// The enum name goes to both CanExecute and Execute, so handlers receive strings such as
    /// "Messages".
    /// </summary>
    public string Parameter => Section.ToString();
    /// <summary>
    /// Read fresh each time and not cached, so bindings see a new value only after a notification
    /// makes them re-read it.
    /// </summary>
    public bool IsAvailable => Command.CanExecute(Parameter);
    public bool IsSelected { get; private set; }
    internal void Refresh(ShellSection section)
    {
        IsSelected = Section == section;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
