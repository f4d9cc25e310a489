/*
 * Holds one account's link to a group for display, with an editor built from the link, a rules
 * context, and a list of template sources that is loaded separately. Source reads are guarded by a
 * version counter: BeginSourcesRead bumps it and returns a token, ApplySources merges results only
 * while that token is still current, and InvalidateSources bumps it and empties the list. Results
 * from an older read that arrive late are therefore dropped. Every state change raises
 * PropertyChanged with a null name, so all bindings on the row re-read.
 */
using Cyrilia.WhatsApp.Application.Groups;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Groups;

/// <summary>
/// An account linked to a group, with its editor and its template sources.
/// </summary>
public sealed class GroupAccountLinkRow : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Token of the latest source read; each bump by BeginSourcesRead or InvalidateSources makes
    /// every earlier token stale.
    /// </summary>
    int _sourceVersion;

    public GroupAccountLinkRow(GroupAccountLinkItem item,
        Func<EditableAccountGroupViewModel,System.Threading.Tasks.Task> save,
        Func<EditableAccountGroupViewModel,System.Threading.Tasks.Task> delete)
    {
        Item = item;
        Editor = new EditableAccountGroupViewModel(item.Link, save, delete);
        // Name reads Item, so Item must already be assigned above before this context is built.
        RulesContext = new Cyrilia.WhatsApp.Application.Ports.DailyEntryRulesContext(
            item.NotificationAccountId, item.Link.AccountGroupLinkId, Name);
    }
    public GroupAccountLinkItem Item { get; }
    public Desktop.ViewModels.EditableAccountGroupViewModel Editor { get; }
    public Cyrilia.WhatsApp.Application.Ports.DailyEntryRulesContext RulesContext { get; }
    public System.Collections.ObjectModel.ObservableCollection<GroupTemplateSourceItem> Sources { get; } = new();
    /// <summary>
    /// Falls back from name to number to id text, e.g. a null name and a null number show the
    /// account id.
    /// </summary>
    public string Name => Item.AccountName ?? Item.AccountNumber ?? Item.NotificationAccountId.ToString();
    public string Number => Item.AccountNumber ?? "—";
    /// <summary>
    /// A required source review takes precedence over the disabled state.
    /// </summary>
    public string AccountStatus => Item.SourceReviewRequired
        ? ReplacementText.AccountSourceReview
        : !Item.AccountEnabled ? ReplacementText.GR07AccountDisabled : ReplacementText.C2Enabled;
    public bool IsSourcesLoading { get; private set; }
    public bool SourcesLoaded { get; private set; }
    public string SourcesError { get; private set; }
    public bool HasSourcesError => !string.IsNullOrWhiteSpace(SourcesError);
    /// <summary>
    /// Gives loading text first, then any error, then empty before a successful load or when
    /// sources exist, and GR08NoSources only after a load that returned zero sources.
    /// </summary>
    public string SourcesState => IsSourcesLoading ? ReplacementText.Loading :
        SourcesError is not null ? SourcesError :
        !SourcesLoaded || Sources.Count > 0 ? string.Empty : ReplacementText.GR08NoSources;
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    internal int BeginSourcesRead()
    {
        // Clears the previous outcome before handing out the new token.
        _sourceVersion++; SourcesLoaded = false; IsSourcesLoading = true; SourcesError = null; NotifySources();
        return _sourceVersion;
    }
    internal bool OwnsSourcesRead(int version) => version == _sourceVersion;
    internal void ApplySources(int version,
        System.Collections.Generic.IEnumerable<GroupAccountTemplateSummary> sources,
        string error = null)
    {
        // A stale read is ignored entirely, including its error.
        if (!OwnsSourcesRead(version)) return;
        // Materialised because the results are scanned once per existing row and again per index.
        var items = sources.ToArray();
        // Rows are matched on the Key and DocumentType pair; ToArray snapshots the rows to remove
        // so the collection isn't changed while it is enumerated.
        foreach (var old in Sources.Where(old => !items.Any(item =>
                     item.Source.Key == old.Value.Source.Key &&
                     item.Source.DocumentType == old.Value.Source.DocumentType)).ToArray()) Sources.Remove(old);
        // Walks the results in order, updating matching rows in place, so for rows [A,B] and
        // results [B,C] A was removed, B stays at 0, and C is inserted at 1.
        for (var index = 0; index < items.Length; index++)
        {
            var value = items[index];
            var existing = Sources.FirstOrDefault(item =>
                item.Value.Source.Key == value.Source.Key &&
                item.Value.Source.DocumentType == value.Source.DocumentType);
            // Positions before index already match the results, so index never exceeds Count here.
            if (existing is null) Sources.Insert(index, new GroupTemplateSourceItem(value));
            else
            {
                existing.Update(value);
                if (Sources.IndexOf(existing) != index) Sources.Move(Sources.IndexOf(existing), index);
            }
        }
        // Rows merged from the given sources are kept even when an error is passed; SourcesLoaded
        // is true only without one.
        IsSourcesLoading = false; SourcesLoaded = error is null; SourcesError = error; NotifySources();
    }
    internal void InvalidateSources()
    {
        _sourceVersion++; Sources.Clear();
        // Back to the unloaded state, so SourcesState becomes empty rather than GR08NoSources.
        IsSourcesLoading = SourcesLoaded = false; SourcesError = null; NotifySources();
    }
    private void NotifySources() => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(null));
}
