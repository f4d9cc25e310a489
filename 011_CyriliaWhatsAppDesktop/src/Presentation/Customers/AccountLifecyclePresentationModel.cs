/*
 * Wraps an AccountLifecycleViewModel for a WPF view. It turns the model's state into flags, labels
 * and bindable collections, and exposes commands gated on those flags. Each model property change
 * runs RefreshProjections. That method resets the impact scope when the action changes and
 * rebuilds the metric, change and note lists only when the preview object itself is replaced. It
 * then calls Notify, which refreshes every binding and re-queries command availability. Closing
 * goes through RequestClose, which may set PendingClose to ask for confirmation instead of raising
 * CloseRequested. Dispose detaches the model handlers.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Customers
{
    public sealed partial class AccountLifecyclePresentationModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Injectable clock read by IsExpired on every evaluation, so tests can pin the current
        /// time.
        /// </summary>
        private readonly Func<DateTime> _utcNow;
        /// <summary>
        /// Last SelectedAction seen by RefreshProjections. It starts null, so the first refresh
        /// with a non-null action counts as an action change.
        /// </summary>
        private string? _action;
        /// <summary>
        /// Last preview projected into Metrics, Changes and ReviewNotes, compared by reference
        /// rather than by value.
        /// </summary>
        private AccountLifecyclePreview? _preview;
        /// <summary>
        /// Chooses which impact rows the ImpactRows filter passes: target rows when true, source
        /// rows when false.
        /// </summary>
        private bool _targetScope;
        /// <summary>
        /// Kept in step with Model.Operations by RebuildOperations, which adds and removes items in
        /// place instead of replacing the collection.
        /// </summary>
        public ObservableCollection<AccountLifecycleOperationOption> EligibleOperations { get; } = new();
        public ObservableCollection<LifecycleMetric> Metrics { get; } = new();
        public ObservableCollection<LifecycleFieldChange> Changes { get; } = new();
        public ObservableCollection<string> ReviewNotes { get; } = new();

        public AccountLifecyclePresentationModel(AccountLifecycleViewModel model, Func<DateTime>? utcNow = null)
        {
            Model = model;
            // With no clock supplied, the real UTC time is used.
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            // Actions is a snapshot taken at construction. Any key not named in Description gets
            // the move hint.
            Actions = model.Actions.Select(action => new LifecycleChoice(action.Key, action.Value, Description(action.Key))).ToArray();
            // Cancel must stay at index 1, because RefreshProjections enables or disables
            // PendingChoices[1] from the cancel permission.
            PendingChoices = new[] { new LifecycleChoice(PendingWorkChoice.Keep, ReplacementText.LifeKeep, ReplacementText.LifeKeepHint), new LifecycleChoice(PendingWorkChoice.Cancel, ReplacementText.LifeCancel, ReplacementText.LifeCancelHint) };
            ActivationChoices = new[] { new LifecycleChoice(RelinkActivationChoice.Preserve, ReplacementText.LifePreserve, ReplacementText.LifePreserveHint), new LifecycleChoice(RelinkActivationChoice.Disable, ReplacementText.LifeDisable, ReplacementText.LifeDisableHint) };
            // The filter reads _targetScope only when the view refreshes, so every scope change
            // must be followed by ImpactRows.Refresh().
            ImpactRows = new ListCollectionView(model.ImpactItems) { Filter = item => item is AccountLifecycleImpactRow row && row.IsTarget == _targetScope };
            PreviewCommand = new AsyncRelayCommand(model.PreviewAsync, () => CanPreview);
            ConfirmCommand = new AsyncRelayCommand(model.ApplyAsync, () => CanConfirm);
            // Loading is blocked while an apply outcome is unknown, so a reload cannot overwrite
            // the recovery state.
            LoadCommand = new AsyncRelayCommand(model.InitializeAsync, () => Model.CanView && !Model.IsBusy && !Model.ApplyOutcomeUnknown);
            // KeepCommand dismisses the close confirmation. LeaveCommand raises CloseRequested
            // directly and skips the draft and unknown-outcome checks in RequestClose.
            SourceScopeCommand = new RelayCommand(_ => SetScope(false)); TargetScopeCommand = new RelayCommand(_ => SetScope(true), _ => Model.NeedsTarget); CloseCommand = new RelayCommand(_ => RequestClose(), _ => !Model.IsApplying); KeepCommand = new RelayCommand(_ => { PendingClose = false; Notify(); }); LeaveCommand = new RelayCommand(_ => CloseRequested?.Invoke(), _ => !Model.IsApplying);
            // Handlers are attached before the first RefreshProjections, so no model change
            // between the two steps is missed.
            model.PropertyChanged += OnModelChanged; model.Operations.CollectionChanged += OnOperationsChanged; model.ImpactItems.CollectionChanged += OnImpactChanged;
            RefreshProjections();
        }
        public AccountLifecycleViewModel Model { get; }
        public event Action? CloseRequested;
        public event PropertyChangedEventHandler? PropertyChanged;
        public System.Collections.Generic.IReadOnlyList<LifecycleChoice> Actions { get; }
        public System.Collections.Generic.IReadOnlyList<LifecycleChoice> PendingChoices { get; }
        public System.Collections.Generic.IReadOnlyList<LifecycleChoice> ActivationChoices { get; }
        public ICollectionView ImpactRows { get; }
        /// <summary>
        /// Inputs lock after a successful result and while a close confirmation is pending.
        /// </summary>
        public bool CanEditInputs => Model.CanView && Model.IsInitialized && Model.CanEdit && !Model.IsBusy && Model.LastResult?.Succeeded != true && !PendingClose;
        public bool HasPreview => Model.Preview is not null;
        public bool NoPreview => !HasPreview && !HasResult && !Model.IsBusy;
        public bool HasResult => Model.LastResult is not null;
        public bool HasCompleted => Model.LastResult?.Succeeded == true;
        public bool HasFailure => Model.LastResult is { Succeeded: false };
        public bool IsUnknown => Model.ApplyOutcomeUnknown;
        /// <summary>
        /// Evaluated against the clock on each read, and nothing raises a change when time passes,
        /// so callers use RefreshTime. With ExpiresUtc 12:00 and a clock reading exactly 12:00 the
        /// preview counts as expired. An unknown outcome suppresses expiry so the same request can
        /// be recovered.
        /// </summary>
        public bool IsExpired => Model.Preview is { } p && p.ExpiresUtc <= _utcNow() && !IsUnknown;
        public bool CanPreview => CanEditInputs && Model.PreviewCommand.CanExecute(null);
        /// <summary>
        /// Confirmation needs a live preview, no close prompt and no existing result, besides the
        /// model's own CanApply.
        /// </summary>
        public bool CanConfirm => Model.CanView && Model.CanApply && !IsExpired && !PendingClose && !HasResult;
        public bool NeedsLoad => Model.CanView && !Model.IsInitialized && !Model.IsBusy && !IsUnknown;
        public bool IsSourceScope => !_targetScope;
        public bool IsTargetScope => _targetScope;
        public bool PendingClose { get; private set; }
        /// <summary>
        /// Enumerates the filtered view, so it counts only rows in the current scope.
        /// </summary>
        public bool HasImpactRows => ImpactRows.Cast<object?>().Any();
        public bool HasError => !string.IsNullOrWhiteSpace(Model.ErrorMessage);
        public bool HasChanges => Changes.Count > 0;
        public bool NoEligibleOperations => EligibleOperations.Count == 0;
        public bool NeedsSearch => Model.NeedsSource || Model.NeedsTarget;
        /// <summary>
        /// Checks the source results when a source is needed, otherwise the target results.
        /// </summary>
        public bool SearchEmpty => NeedsSearch && Model.SearchCompleted && !Model.IsBusy && !HasError && (Model.NeedsSource ? Model.SourceAccounts.Count == 0 : Model.TargetAccounts.Count == 0);
        public string SearchHeading => Model.NeedsSource ? ReplacementText.LifeSearchSource : ReplacementText.LifeSearchTarget;
        public string ImpactCount => IsTargetScope ? TargetCount : SourceCount;
        public string SourceCount => string.Format(CultureInfo.CurrentCulture, ReplacementText.LifeLoaded, Model.ImpactItems.Count(row => !row.IsTarget));
        public string TargetCount => string.Format(CultureInfo.CurrentCulture, ReplacementText.LifeLoaded, Model.ImpactItems.Count(row => row.IsTarget));
        /// <summary>
        /// SelectedAction must match a key in Model.Actions; First throws if none matches.
        /// </summary>
        public string ActionTitle => Model.Actions.First(action => action.Key == Model.SelectedAction).Value;
        /// <summary>
        /// The checks run in priority order: recovery, result, applying, review, inputs.
        /// </summary>
        public string StepLabel => IsUnknown ? ReplacementText.LifeRecovery : HasResult ? ReplacementText.LifeResult : Model.IsApplying ? ReplacementText.LifeApplying : HasPreview ? ReplacementText.LifeReview : ReplacementText.LifeInputs;
        public string PreviewState => IsUnknown ? ReplacementText.LifeRecovery : IsExpired ? ReplacementText.LifeExpired : Model.Preview?.BlockingCode is null ? ReplacementText.LifeValid : ReplacementText.LifeBlocked;
        public string ConfirmLabel => IsUnknown ? ReplacementText.LifeRecoverSame : ReplacementText.LifeConfirm;
        public string CloseLabel => HasCompleted ? ReplacementText.LifeFinish : ReplacementText.TaskClose;
        /// <summary>
        /// Falls back to the last result's ids once the current request id is null, and shows a
        /// dash when neither exists.
        /// </summary>
        public string RequestIdentity => (Model.RequestId ?? Model.LastResultRequestId)?.ToString() ?? "—";
        public string PreviewIdentity => (Model.Preview?.PreviewId ?? Model.LastResultPreviewId)?.ToString() ?? "—";
        /// <summary>
        /// The "u" format gives a culture-independent sortable UTC timestamp.
        /// </summary>
        public string Expires => Model.Preview?.ExpiresUtc.ToString("u", CultureInfo.InvariantCulture) ?? "—";
        /// <summary>
        /// A failure shows the explained error code. A replayed result is reported before a plain
        /// success, and no result gives an empty string.
        /// </summary>
        public string ResultText => Model.LastResult is { Succeeded: false } failure ? AccountLifecycleMessages.Explain(failure.ErrorCode) : Model.LastResult?.WasReplay == true ? ReplacementText.LifeReplayed : Model.LastResult?.Succeeded == true ? ReplacementText.LifeSucceeded : "";
        public string CloseHint => IsUnknown ? ReplacementText.LifeLeaveUnknown : ReplacementText.LifeLeaveDraft;
        public bool HasInputChanges => !string.IsNullOrWhiteSpace(Model.Reason) || Model.PendingChoice is not null || Model.ActivationChoice is not null || Model.SelectedOperation is not null || Model.SelectedSource is not null || Model.SelectedTarget is not null;
        public AsyncRelayCommand PreviewCommand { get; }
        public AsyncRelayCommand ConfirmCommand { get; }
        public AsyncRelayCommand LoadCommand { get; }
        public RelayCommand SourceScopeCommand { get; }
        public RelayCommand TargetScopeCommand { get; }
        public RelayCommand CloseCommand { get; }
        public RelayCommand KeepCommand { get; }
        public RelayCommand LeaveCommand { get; }
        /// <summary>
        /// Re-raises every binding so time-dependent values such as IsExpired and CanConfirm are
        /// recomputed.
        /// </summary>
        public void RefreshTime() => Notify();
        public void RequestClose()
        {
            // Closing is ignored mid-apply.
            if (Model.IsApplying)
                return;
            // Without view permission there is nothing to protect, so the view closes at once.
            if (!Model.CanView)
            {
                CloseRequested?.Invoke();
                return;
            }
            // An unknown outcome, or unsaved input with no result yet, asks for confirmation
            // instead of closing.
            if (IsUnknown || (!HasResult && HasInputChanges))
            {
                PendingClose = true;
                Notify();
                return;
            }
            CloseRequested?.Invoke();
        }
        /// <summary>
        /// Switching scope refilters the rows and refreshes ImpactCount and HasImpactRows.
        /// </summary>
        private void SetScope(bool target) { _targetScope = target; ImpactRows.Refresh(); Notify(); }
        private void OnOperationsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args) => RebuildOperations();
        /// <summary>
        /// Row changes reach the filtered view automatically, but the counts and HasImpactRows need
        /// a notification.
        /// </summary>
        private void OnImpactChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args) => Notify();
        private void OnModelChanged(object? sender, PropertyChangedEventArgs args) => RefreshProjections();
        private void RebuildOperations()
        {
            // RestoreOperation lists only deleted operations; every other action lists only
            // operations that are not deleted.
            var eligible = Model.Operations.Where(operation => operation.IsDeleted == (Model.SelectedAction == "RestoreOperation")).ToArray();
            // Removals use a copied list so EligibleOperations is not changed while it is being
            // enumerated. Existing items keep their place and new ones are appended in model
            // order.
            foreach (var removed in EligibleOperations.Where(operation => !eligible.Contains(operation)).ToArray()) EligibleOperations.Remove(removed);
            foreach (var added in eligible.Where(operation => !EligibleOperations.Contains(operation))) EligibleOperations.Add(added);
        }
        private void RefreshProjections()
        {
            // Losing view permission cancels any pending close prompt.
            if (!Model.CanView) PendingClose = false;
            // A new action always starts in source scope and recomputes which operations are
            // eligible.
            if (_action != Model.SelectedAction) { _action = Model.SelectedAction; _targetScope = false; ImpactRows.Refresh(); RebuildOperations(); }
            PendingChoices[1].SetEnabled(Model.CanCancelWithPermission);
            // Lists are rebuilt only when the preview object changes, so other property changes
            // leave them untouched.
            if (!ReferenceEquals(_preview, Model.Preview))
            {
                _preview = Model.Preview;
                Metrics.Clear(); Changes.Clear(); ReviewNotes.Clear();
                // A preview without impact data, or no preview, leaves all three lists empty.
                if (_preview?.Impact is { } impact)
                {
                    foreach (var code in _preview.ReviewCodes) ReviewNotes.Add(AccountLifecycleMessages.Explain(code));
                    Metrics.Add(new LifecycleMetric(ReplacementText.LifeFrozen, impact.FrozenPending));
                    Metrics.Add(new LifecycleMetric(ReplacementText.LifeProvider, impact.ProviderOutstanding));
                    Metrics.Add(new LifecycleMetric(ReplacementText.LifeLeases, impact.ActiveLeases));
                    Metrics.Add(new LifecycleMetric(ReplacementText.LifeUnfrozen, impact.UnfrozenWork));
                    Metrics.Add(new LifecycleMetric(ReplacementText.LifeScheduled, impact.ScheduledTasks));
                    Metrics.Add(new LifecycleMetric(ReplacementText.LifeReplies, impact.AutoReplyRequests));
                    // Field changes appear only when the preview has a source candidate. They
                    // compare current account details with the candidate, and missing values show
                    // as a dash.
                    if (Model.PreviewSource is { } candidate)
                    {
                        Changes.Add(new LifecycleFieldChange(ReplacementText.C3SourceNumber, Model.CurrentDetails?.AccountNumber ?? "—", candidate.AccountNumber ?? "—"));
                        Changes.Add(new LifecycleFieldChange(ReplacementText.C3SourceAccountName, Model.CurrentDetails?.AccountName ?? "—", candidate.AccountName ?? "—"));
                    }
                }
            }
            Notify();
        }
        /// <summary>
        /// Maps each action key to its hint text; unmatched keys fall back to the move hint.
        /// </summary>
        private static string Description(string code) => code switch { "Refresh" => ReplacementText.LifeRefreshHint, "Relink" => ReplacementText.LifeRelinkHint, "Restore" => ReplacementText.LifeRestoreHint, "Remove" => ReplacementText.LifeRemoveHint, "RestoreOperation" => ReplacementText.LifeRestoreOperationHint, "Copy" => ReplacementText.LifeCopyHint, _ => ReplacementText.LifeMoveHint };
        /// <summary>
        /// A null property name tells WPF that every property may have changed. The command
        /// re-queries then update enabled states that depend on those properties.
        /// </summary>
        private void Notify() { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null)); PreviewCommand?.RaiseCanExecuteChanged(); ConfirmCommand?.RaiseCanExecuteChanged(); LoadCommand?.RaiseCanExecuteChanged(); CloseCommand?.RaiseCanExecuteChanged(); LeaveCommand?.RaiseCanExecuteChanged(); TargetScopeCommand?.RaiseCanExecuteChanged(); }
        /// <summary>
        /// Unsubscribing stops the model from keeping this instance alive and calling into it. Only
        /// the three async commands are disposed.
        /// </summary>
        public void Dispose()
        {
            Model.PropertyChanged -= OnModelChanged;
            Model.Operations.CollectionChanged -= OnOperationsChanged;
            Model.ImpactItems.CollectionChanged -= OnImpactChanged;
            PreviewCommand.Dispose(); ConfirmCommand.Dispose(); LoadCommand.Dispose();
        }
    }
}
