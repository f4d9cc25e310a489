/*
 * Wraps the messages view model's rows in a filtered ListCollectionView for the outbox screen.
 * Search text, content operation, session, period and a quick state filter all feed the Matches
 * predicate. Most setters call Refresh, which rebuilds the content and session pick lists from the
 * current rows and re-filters. Attach subscribes to the model's collection and property changes
 * and Dispose removes those handlers, and a later Attach subscribes again. Counts, the empty-state
 * flag and the cancellation hint are computed on each read and announced through PropertyChanged.
 */
using Cyrilia.WhatsApp.Application.Messages;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Cyrilia.WhatsApp.Domain.Messaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Outbox;

/// <summary>
/// Supplies the compact filter/search model required by the Outbox composition.
/// Keeping this distinct from MessagesViewModel allows the presentation
/// controls to be bound naturally.
/// </summary>
public sealed class OutboxPresentationModel : INotifyPropertyChanged, IDisposable
{
    private string _search = string.Empty;
    private string _content = string.Empty;
    private string _session = ReplacementText.AllSessions;
    private string _period;
    /// <summary>
    /// Matches treats any value other than the four named states as no restriction.
    /// </summary>
    private string _quickFilter = "all";
    private DateTime? _customFrom;
    private DateTime? _customTo;
    /// <summary>
    /// Guards Attach so handlers are subscribed only once; Dispose clears it so a later Attach
    /// resubscribes.
    /// </summary>
    private bool _attached;

    public IReadOnlyList<string> Periods { get; } =
    [
        ReplacementText.AllPeriods,
        ReplacementText.Today,
        ReplacementText.LastEightHours,
        ReplacementText.LastSevenDays,
        ReplacementText.CustomPeriod,
    ];
    /// <summary>
    /// Starts with the empty string, which Matches treats as any operation.
    /// </summary>
    public ObservableCollection<string> Contents { get; } = [string.Empty];
    public ObservableCollection<string> Sessions { get; } = [ReplacementText.AllSessions];
    public MessagesViewModel Model { get; }
    public ListCollectionView Rows { get; }
    public RelayCommand PickFilterCommand { get; }
    public RelayCommand ClearCommand { get; }

    public OutboxPresentationModel(MessagesViewModel model)
    {
        Model = model;
        _period = ReplacementText.AllPeriods;
        // The filter runs per row on every Rows.Refresh, which follows each filter change and each
        // change to the message collection.
        Rows = new ListCollectionView(model.Messages) { Filter = Matches };
        // A null or non-string parameter falls back to "all".
        PickFilterCommand = new RelayCommand(parameter => { _quickFilter = parameter as string ?? "all"; Refresh(); });
        ClearCommand = new RelayCommand(_ => Clear());
        // Subscribes at once, so later Attach calls from the view do nothing until Dispose runs.
        Attach();
    }

    public bool IsCustomPeriod => Period == ReplacementText.CustomPeriod;
    public DateTime? CustomFrom { get => _customFrom; set { _customFrom = value; Refresh(); } }
    public DateTime? CustomTo { get => _customTo; set { _customTo = value; Refresh(); } }

    /// <summary>
    /// Only the date part is compared, so a From two days after To gives the order error, while
    /// From and To on the same day, at any times, is valid.
    /// </summary>
    public string? RangeError =>
        IsCustomPeriod && (!CustomFrom.HasValue || !CustomTo.HasValue) ? ReplacementText.CustomPeriodRequired :
        IsCustomPeriod && CustomFrom!.Value.Date > CustomTo!.Value.Date ? ReplacementText.CustomPeriodOrder : null;

    public string Search { get => _search; set { _search = value ?? string.Empty; Refresh(); } }

    public string Content
    {
        get => _content;
        set { _content = value ?? string.Empty; Refresh(); }
    }

    public string Session
    {
        get => _session;
        set
        {
            // Unlike the other setters this skips Refresh, so the pick lists are not rebuilt; it
            // only re-filters and raises the three properties that depend on the visible rows.
            if (value is null || value == _session)
                return;
            _session = value;
            Rows.Refresh();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Session)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CountText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFilteredEmpty)));
        }
    }

    public string Period { get => _period; set { _period = value; Refresh(); } }
    public bool IsAll => _quickFilter == "all";
    public bool IsIntervention => _quickFilter == "intervention";
    public bool IsFailed => _quickFilter == "failed";
    public bool IsRetry => _quickFilter == "retry";
    public bool IsReview => _quickFilter == "review";
    public int AllCount => Model.Messages.Count;
    public int InterventionCount => Model.Messages.Count(IsInterventionRow);
    public int FailedCount => Model.Messages.Count(row => row.State == OutboundMessageState.Failed);
    public int RetryCount => Model.Messages.Count(row => row.State == OutboundMessageState.RetryScheduled);
    public int ReviewCount => Model.Messages.Count(row => row.Attention is { IsReviewed: false });
    /// <summary>
    /// True only when loading has finished without an error and no row is visible, and either the
    /// model reports itself empty or it holds rows that the filters hide.
    /// </summary>
    public bool IsFilteredEmpty => !Model.IsLoading && Model.ErrorMessage is null
        && (Rows.IsEmpty && (Model.IsEmpty || Model.Messages.Count > 0));
    /// <summary>
    /// The total goes first and the visible count second, so 12 messages with 3 shown are formatted
    /// with 12 and then 3.
    /// </summary>
    public string CountText => string.Format(CultureInfo.CurrentCulture, ReplacementText.VisibleCount, AllCount, Rows.Count);

    /// <summary>
    /// Arms are tested in order, so a cancellable message gets the cancel hint whatever its state,
    /// and no selection yields an empty string.
    /// </summary>
    public string CancellationExplanation => Model.SelectedMessage switch
    {
        { CanCancel: true } => ReplacementText.CanCancelHint,
        { State: OutboundMessageState.Cancelled } => ReplacementText.AlreadyCancelled,
        { State: OutboundMessageState.Sent or OutboundMessageState.Failed or OutboundMessageState.DeadLetter } => ReplacementText.FinalCancellation,
        not null => ReplacementText.CannotRecall,
        _ => string.Empty,
    };

    public void Attach()
    {
        if (_attached) return;
        _attached = true;
        Model.Messages.CollectionChanged += OnRowsChanged;
        Model.PropertyChanged += OnModelChanged;
        Refresh();
    }

    public void Dispose()
    {
        Model.Messages.CollectionChanged -= OnRowsChanged;
        Model.PropertyChanged -= OnModelChanged;
        _attached = false;
    }

    private static bool IsInterventionRow(MessageRowViewModel row) =>
        row.State is OutboundMessageState.DeadLetter or OutboundMessageState.NeedsAttention;

    /// <summary>
    /// A row is shown only when every condition holds. The search is trimmed and matched
    /// case-insensitively as a substring of the id, account name, account number or recipient, and
    /// a blank search passes every row.
    /// </summary>
    private bool Matches(object value)
    {
        var row = (MessageRowViewModel)value;
        string query = Search.Trim();
        bool text = query.Length == 0 || Contains(row.Id.ToString(CultureInfo.InvariantCulture), query)
            || Contains(row.AccountName, query) || Contains(row.AccountNumber, query) || Contains(row.Recipient, query);
        // Relative periods are measured from the clock at each evaluation, so a row created nine
        // hours ago drops out of the last-eight-hours view at the next refresh.
        var now = DateTime.Now;
        bool period = Period == ReplacementText.AllPeriods
            || Period == ReplacementText.Today && row.CreatedLocal.Date == now.Date
            || Period == ReplacementText.LastEightHours && row.CreatedLocal >= now.AddHours(-8)
            || Period == ReplacementText.LastSevenDays && row.CreatedLocal >= now.AddDays(-7)
            || IsCustomPeriod && RangeError is null
                && row.CreatedLocal.Date >= CustomFrom!.Value.Date && row.CreatedLocal.Date <= CustomTo!.Value.Date;
        bool quick = _quickFilter switch
        {
            "intervention" => IsInterventionRow(row),
            "failed" => row.State == OutboundMessageState.Failed,
            "retry" => row.State == OutboundMessageState.RetryScheduled,
            "review" => row.Attention is { IsReviewed: false },
            _ => true,
        };
        // Content must equal the whole operation name, ignoring case; Session needs an exact label
        // match unless the all-sessions entry is chosen.
        return text && period && quick && (Content.Length == 0 || string.Equals(row.Operation, Content, StringComparison.CurrentCultureIgnoreCase))
            && (Session == ReplacementText.AllSessions || row.SessionLabel == Session);
    }

    private static bool Contains(string value, string query) => value.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
    private void Clear()
    {
        _search = string.Empty; _content = string.Empty; _period = ReplacementText.AllPeriods;
        // Session is set through its setter, which re-filters and notifies before the full Refresh
        // below.
        _customFrom = _customTo = null; _quickFilter = "all"; Session = ReplacementText.AllSessions;
        Refresh();
    }
    private void OnRowsChanged(object? sender, NotifyCollectionChangedEventArgs args) => Refresh();
    private void OnModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(MessagesViewModel.SelectedMessage))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CancellationExplanation)));
        // Only these model properties are forwarded; other model changes raise nothing on this
        // model.
        if (args.PropertyName is nameof(MessagesViewModel.IsLoading) or nameof(MessagesViewModel.ErrorMessage))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFilteredEmpty)));
    }
    private void Refresh()
    {
        // The current Content is kept in the list even when no row carries it, so a bound
        // selection is not lost; Distinct drops repeated operation names.
        var contents = new[] { string.Empty, Content }.Concat(Model.Messages.Select(row => row.Operation)).Distinct().ToArray();
        // Stale entries are removed and missing ones appended instead of replacing the collection,
        // so the entries that remain keep their order.
        foreach (var item in Contents.Where(item => !contents.Contains(item)).ToArray())
            Contents.Remove(item);
        foreach (var item in contents.Where(item => !Contents.Contains(item)))
            Contents.Add(item);
        var sessions = new[] { ReplacementText.AllSessions, Session }.Concat(Model.Messages.Select(row => row.SessionLabel)).Distinct().ToArray();
        foreach (var item in Sessions.Where(label => !sessions.Contains(label)).ToArray())
            Sessions.Remove(item);
        foreach (var label in sessions.Where(label => !Sessions.Contains(label)))
            Sessions.Add(label);
        Rows.Refresh();
        // A null name signals every property, so all counts and flags are re-read.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
