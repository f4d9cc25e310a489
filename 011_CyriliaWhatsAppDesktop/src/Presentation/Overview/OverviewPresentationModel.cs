/*
 * Turns the shell's dashboard, worker, reception, sending and onboarding state into bindable text,
 * flags and row collections for the overview page. The constructor fills the rows once.
 * `AttachAsync` subscribes to the five sources and to the reception error collection, starts the
 * loads concurrently, then rebuilds and notifies. Change handlers rebuild only the collection
 * belonging to the sender. Every notification passes a null property name, so bindings re-read all
 * properties. `Dispose` undoes the subscriptions and detaches onboarding.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Cyrilia.WhatsApp.Application.Diagnostics;
using Cyrilia.WhatsApp.Desktop.Presentation.Provider.Onboarding;
using Cyrilia.WhatsApp.Desktop.Presentation.SystemAdministration;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Overview;

public sealed class OverviewPresentationModel : INotifyPropertyChanged, IDisposable
{
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Guards the subscriptions so repeated `AttachAsync` calls subscribe only once; `Dispose`
    /// clears it.
    /// </summary>
    private bool _attached;
    public ObservableCollection<OverviewFollowUpRow> Followups { get; } = [];
    public ObservableCollection<OverviewHourRow> Hours { get; } = [];
    public ObservableCollection<SystemDiagnosticEventRow> Events { get; } = [];
    public ObservableCollection<OverviewAttemptRow> Attempts { get; } = [];
    public ObservableCollection<OverviewReceptionIssueRow> ReceptionIssues { get; } = [];

    public OverviewPresentationModel(ShellViewModel shell, ICommand navigation, ICommand compose)
    {
        _shell = shell;
        NavigateCommand = navigation;
        ComposeCommand = compose;
        Rebuild();
    }

    public bool CanView => _shell.Dashboard.CanRead;
    public WhatsAppOnboardingModel Onboarding => _shell.Provider.Onboarding;
    /// <summary>
    /// Setup and dashboard are mutually exclusive, and both are hidden without read access.
    /// Example: with `CanView` true and `IsInlineOpen` true, setup is shown while the invitation
    /// and the dashboard are hidden.
    /// </summary>
    public bool ShowConnectionSetup => CanView && (Onboarding.FocusOnConnection || Onboarding.IsInlineOpen);
    public bool ShowConnectionInvitation => ShowConnectionSetup && !Onboarding.IsInlineOpen;
    public bool ShowDashboard => CanView && !ShowConnectionSetup;
    public DashboardViewModel? Model => CanView ? _shell.Dashboard : null;
    public WorkerMonitoringViewModel? Worker => CanView ? _shell.Dashboard.Worker : null;
    public SignalRMonitoringViewModel? Reception => CanView ? _shell.Dashboard.SignalR : null;
    public OutboundSendingMonitoringViewModel? Sending => CanView ? _shell.Dashboard.Sending : null;
    public ICommand NavigateCommand { get; }
    public ICommand ComposeCommand { get; }
    /// <summary>
    /// The empty flags become true only once a snapshot exists, so the no-data state is not shown
    /// as an empty list.
    /// </summary>
    public bool HoursEmpty => HasData && Hours.Count == 0;
    public bool EventsEmpty => HasData && Events.Count == 0;
    public bool AttemptsEmpty => Sending?.Snapshot is not null && Attempts.Count == 0;
    public bool ReceptionIssuesEmpty => Reception?.Snapshot is not null && ReceptionIssues.Count == 0;
    public bool HasData => Model?.Snapshot is not null;
    /// <summary>
    /// Unlike the other counters, this total is summed from the hourly rows: hours with 3, 0 and 12
    /// created give "15".
    /// </summary>
    public string Created => Model?.Snapshot is { } s ? s.Hours.Sum(hour => hour.Created).ToString("N0") : "—";
    public string Pending => Model?.PendingInShift ?? "—";
    public string Sent => Model?.SentInShift ?? "—";
    public string Retry => Model?.Snapshot?.RetryScheduledInShift.ToString("N0") ?? "—";
    public string Failed => Model?.Snapshot?.FailedInShift.ToString("N0") ?? "—";
    public string NeedsAttention => Model?.Snapshot?.NeedsAttentionInShift.ToString("N0") ?? "—";
    public string ReceptionLastFailure => Reception?.Snapshot is not null ? Reception.LastFailureText : OverviewText.Unknown;
    public string OldestPending => Model?.Snapshot is not null ? Model.OldestPendingInShiftText : OverviewText.Unknown;
    public string AttemptTotal => Model?.Snapshot?.AttemptsInShift.ToString("N0") ?? "—";
    public string Period => Model?.Snapshot is { } s ? Local(s.ShiftStartUtc).ToString("yyyy-MM-dd HH:mm") : "—";
    /// <summary>
    /// Every shift counter and each hour's created, sent and failed must be zero. With no hours,
    /// `All` is true, so only the counters decide.
    /// </summary>
    public bool NoActivity => Model?.Snapshot is { } s
        && s.SentInShift + s.PendingInShift + s.RetryScheduledInShift + s.FailedInShift + s.DeadLetterInShift + s.AttemptsInShift == 0
        && s.Hours.All(hour => hour.Created + hour.Sent + hour.Failed == 0);

    /// <summary>
    /// The worker refresh command is executed without being awaited when no worker snapshot exists.
    /// The four loads are then awaited together.
    /// </summary>
    public async Task AttachAsync()
    {
        if (!_attached)
        {
            _attached = true;
            foreach (INotifyPropertyChanged source in Sources()) source.PropertyChanged += OnChanged;
            _shell.Dashboard.SignalR.Errors.CollectionChanged += OnIssuesChanged;
        }
        if (CanView)
        {
            if (_shell.Dashboard.Worker.Snapshot is null) _shell.Dashboard.Worker.RefreshCommand.Execute(null);
            await Task.WhenAll(
                Onboarding.AttachAsync(),
                _shell.Dashboard.EnsureLoadedAsync(),
                _shell.Dashboard.SignalR.EnsurePresentationReadAsync(),
                _shell.Dashboard.Sending.EnsurePresentationReadAsync());
        }
        // `Dispose` may have run during the await; in that case nothing is rebuilt or raised.
        if (_attached)
        {
            Rebuild();
            Notify();
        }
    }

    /// <summary>
    /// Onboarding is detached even when this model never attached.
    /// </summary>
    public void Dispose()
    {
        Onboarding.Detach();
        if (!_attached) return;
        foreach (INotifyPropertyChanged source in Sources()) source.PropertyChanged -= OnChanged;
        _shell.Dashboard.SignalR.Errors.CollectionChanged -= OnIssuesChanged;
        _attached = false;
    }

    private INotifyPropertyChanged[] Sources() =>
    [
        _shell.Dashboard,
        _shell.Dashboard.Worker,
        _shell.Dashboard.SignalR,
        _shell.Dashboard.Sending,
        Onboarding
    ];

    /// <summary>
    /// Without read access, everything is rebuilt, which empties the collections. Otherwise a blank
    /// or `Snapshot` property name rebuilds only the sender's collection. Reception issues are not
    /// rebuilt while reception is busy.
    /// </summary>
    private void OnChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (!CanView) Rebuild();
        else if (string.IsNullOrEmpty(args.PropertyName) || args.PropertyName == nameof(DashboardViewModel.Snapshot))
        {
            if (ReferenceEquals(sender, _shell.Dashboard)) RebuildDashboard();
            else if (ReferenceEquals(sender, _shell.Dashboard.Sending)) RebuildAttempts();
            else if (ReferenceEquals(sender, _shell.Dashboard.SignalR) && Reception?.IsBusy != true) RebuildIssues();
        }
        // When reception stops being busy, the issue rebuild deferred during the busy period is
        // done now.
        if (ReferenceEquals(sender, _shell.Dashboard.SignalR) && args.PropertyName == nameof(SignalRMonitoringViewModel.IsBusy)
            && Reception?.IsBusy == false) RebuildIssues();
        Notify();
    }
    /// <summary>
    /// Collection changes that arrive while reception is busy are dropped; the `IsBusy` false
    /// transition catches up.
    /// </summary>
    private void OnIssuesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
    {
        if (Reception?.IsBusy == true) return;
        RebuildIssues();
        Notify();
    }
    private void Rebuild()
    {
        RebuildDashboard();
        RebuildAttempts();
        RebuildIssues();
    }
    private void RebuildDashboard()
    {
        DashboardSnapshot? s = Model?.Snapshot;
        // The open-failed and open-stopped counts may be null and then show as unknown.
        ReplaceIfChanged(Followups, s is null ? [] :
        [
            new OverviewFollowUpRow(OverviewText.Awaiting, s.AwaitingProviderInShift.ToString("N0"), OverviewText.AwaitingWhy, nameof(ShellSection.Messages)),
            new OverviewFollowUpRow(OverviewText.OpenFailed, Count(s.OpenFailedInShift), OverviewText.ReviewWhy, nameof(ShellSection.Messages)),
            new OverviewFollowUpRow(OverviewText.OpenStopped, Count(s.OpenDeadLetterInShift), OverviewText.StoppedWhy, nameof(ShellSection.Messages)),
        ]);
        ReplaceIfChanged(Hours, s?.Hours.Select(hour => new OverviewHourRow(Local(hour.HourUtc), hour.Created, hour.Sent, hour.Failed)) ?? []);
        ReplaceIfChanged(Events, s?.RecentDiagnostics.Select(item => new SystemDiagnosticEventRow(
            item.DiagnosticEventId, item.EventName, item.Severity, item.CreatedUtc)) ?? []);
    }
    private void RebuildAttempts()
        => ReplaceIfChanged(Attempts, Sending?.Snapshot?.RecentAttempts.Select(item => new OverviewAttemptRow(
            Local(item.StartedUtc), item.OutboundMessageId, item.Operation, item.MessageState.ToString(), item.AttemptNo,
            item.ResultClass?.ToString() ?? "—", item.ErrorCode ?? "—", item.DurationMs)) ?? []);
    private void RebuildIssues() => ReplaceIfChanged(ReceptionIssues, Reception?.Errors.Select(item => new OverviewReceptionIssueRow(
        Local(item.CreatedUtc), item.State.ToString(), item.Attempt, item.ErrorCode, item.FailureType)) ?? []);
    /// <summary>
    /// The source is materialized and compared element by element using default equality. If
    /// nothing changed, no Clear or Add events fire and bound lists keep their state; otherwise the
    /// list is cleared and refilled row by row.
    /// </summary>
    private static void ReplaceIfChanged<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        T[] rows = source.ToArray();
        if (target.SequenceEqual(rows)) return;
        target.Clear();
        foreach (T row in rows) target.Add(row);
    }
    private static string Count(long? value) => value?.ToString("N0") ?? OverviewText.Unknown;
    /// <summary>
    /// The value is treated as UTC whatever its `Kind`; an Unspecified 12:00 becomes 12:00 UTC
    /// converted to local time.
    /// </summary>
    private static DateTime Local(DateTime value) => DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime();
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// A null property name signals WPF that every property may have changed.
    /// </summary>
    private void Notify() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
