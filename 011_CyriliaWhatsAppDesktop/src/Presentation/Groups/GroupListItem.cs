using System;
using System.ComponentModel;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Groups;

/// <summary>
/// A provider group in the Groups worklist: the Provider participation (Id,
/// name, source, participant count) and its Local configuration, when
/// the group has been configured. The row watches its local and provider
/// sources and raises PropertyChanged through its own event.
/// </summary>
public sealed class GroupListItem : INotifyPropertyChanged, IDisposable
{
    /// <param name="provider">Provider participation, never null.</param>
    /// <param name="unlinked">A configured group no longer in the session.</param>
    public GroupListItem(ProviderGroupRow provider, bool unlinked = false)
    {
        Provider = provider;
        IsUnlinked = unlinked;
        // This subscription keeps the row alive with its provider until Dispose runs.
        provider.PropertyChanged += OnChanged;
        WatchLocal();
    }

    public ProviderGroupRow Provider { get; }

    /// <summary>
    /// Read through Provider on each access, so a replaced editor shows at once.
    /// </summary>
    public GroupRowEditor? Local => Provider.LocalConfiguration;

    public bool IsUnlinked { get; }

    public string Name => Provider.Name;

    public string ProviderId => Provider.Id;

    public string Source => IsUnlinked
        ? ReplacementText.G1Unlinked
        : Provider.SourceLabel;

    // Unavailable (catch-up) is an absence: a dash, never a zero.
    public string Members => Provider.IsCached
        ? "—"
        : Provider.ParticipantCount.ToString();

    public string Enabled => Local is null
        ? ReplacementText.G1NotConfigured
        : Local.IsEnabled
            ? ReplacementText.C2Enabled
            : ReplacementText.G1PolicyOff;

    /// <summary>
    /// A policy outside 0–2 shows the same label as a group with no local configuration.
    /// </summary>
    public string Policy => Local?.AutoReplyPolicy switch
    {
        0 => ReplacementText.G1PolicyOff,
        1 => ReplacementText.G1PolicyAll,
        2 => ReplacementText.G1PolicySelected,
        _ => ReplacementText.G1NotConfigured
    };

    public string AllowCount => Local?.MemberCount.ToString() ?? "—";

    public string LinkedCount => Local?.LinkedAccountCount.ToString() ?? "—";

    public bool IsDirty => Local?.IsDirty ?? false;

    public event PropertyChangedEventHandler? PropertyChanged;

    private GroupRowEditor? _local;

    private void WatchLocal()
    {
        // Same editor, or null both times: no resubscribe, so a handler is never attached twice.
        if (ReferenceEquals(_local, Local))
        {
            return;
        }

        if (_local is not null)
        {
            _local.PropertyChanged -= OnLocalChanged;
        }

        _local = Local;
        if (_local is not null)
        {
            _local.PropertyChanged += OnLocalChanged;
        }
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs args)
    {
        // The local editor may be replaced; keep the child watch on the live
        // editor so a later draft change still refreshes.
        WatchLocal();
        // A null name tells bindings that every column changed, since each one derives from
        // Provider or Local.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    private void OnLocalChanged(object? sender, PropertyChangedEventArgs args) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));

    /// <summary>
    /// Detaches from the editor last watched, which may differ from the current Local.
    /// </summary>
    public void Dispose()
    {
        Provider.PropertyChanged -= OnChanged;
        if (_local is not null)
        {
            _local.PropertyChanged -= OnLocalChanged;
        }
    }
}
