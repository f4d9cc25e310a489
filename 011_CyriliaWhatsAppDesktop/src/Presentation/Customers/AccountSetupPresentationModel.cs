/*
 * Drives a step-based setup wizard for importing an account and ending on that account's profile.
 * Steps run 0 source, 1 review, 2 phones, 3 operations, 4 result and 5 profile. The review step
 * snapshots the selected candidate and the source access version. Saving, opening an existing
 * account and reconciling all check that snapshot, then reload the stored account and compare its
 * identity with the candidate before moving on. Any change in the source, the profile or the write
 * guard re-runs the review check and raises change notification for every property and command.
 */
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Customers;

public sealed partial class AccountSetupPresentationModel :
    INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Reads stored account details so a saved record can be compared with the candidate it came
    /// from.
    /// </summary>
    private readonly IAccountReadStore _reader;
    private readonly IAccountImportStore _imports;
    /// <summary>
    /// Tracks profile writes that are not yet confirmed; while it reports any, NeedsReconciliation
    /// blocks normal interaction.
    /// </summary>
    private readonly AccountSetupWriteGuard _guard;
    /// <summary>
    /// _busy covers this model's own async work; _disposed makes CanAccess false so pending
    /// continuations stop before touching state.
    /// </summary>
    private bool _busy, _disposed;
    /// <summary>
    /// Candidate captured when leaving step 0; saving is allowed only while it is still the same
    /// object as Source.SelectedAccount.
    /// </summary>
    private ExchangeAccountCandidateViewModel? _review;
    /// <summary>
    /// Source.AccessVersion at the time of the review snapshot; a later mismatch cancels the review
    /// in OnChanged and is checked again after each await.
    /// </summary>
    private long _reviewAccess;
    /// <summary>
    /// Set only after both the stored details and the loaded profile identity match the candidate;
    /// until then a saved account still needs reconciliation.
    /// </summary>
    private bool _identityConfirmed;

    public AccountSetupPresentationModel(
        AccountImportViewModel source,
        IAccountReadStore reader,
        IAccountImportStore imports,
        AccountsViewModel accounts,
        AccountSetupWriteGuard guard)
    {
        Source = source;
        _reader = reader;
        _imports = imports;
        _guard = guard;
        Profile = new AccountsPresentationModel(accounts);
        NextCommand = new RelayCommand(_ => Next(), _ => CanAdvance);
        // Back maps step 1 to 0, step 3 to 2 and step 4 to 3; the predicate below never allows it
        // from steps 0, 2 or 5, or while a draft is unsaved.
        BackCommand = new RelayCommand(
            _ => { Step = Step == 1 ? 0
                : Step == 3 ? 2 : 3; Notify(); },
            _ => CanInteract && !HasDraft &&
                (Step == 1 || Step == 3 || Step == 4));
        SaveAccountCommand = new AsyncRelayCommand(
            SaveAccountAsync,
            () => CanInteract && Step == 1 && ReferenceEquals(
                _review, Source.SelectedAccount));
        ReconcileCommand = new AsyncRelayCommand(
            ReconcileAsync,
            () => CanAccess && !IsBusy && NeedsReconciliation);
        // Offered only when the selected row already points to a stored account and its status is
        // New or Existing.
        OpenExistingCommand = new AsyncRelayCommand(
            OpenExistingAsync,
            () => CanInteract &&
                Source.SelectedAccount is { ExistingNotificationAccountId:
                    not null, Status: AccountImportStatus.New or
                        AccountImportStatus.Existing });
        OpenProfileCommand = new RelayCommand(
            _ => { Step = 5; Notify(); },
            _ => CanAccess && !IsBusy && Profile.IsProfileOpen);
        FinishLaterCommand = new RelayCommand(
            _ => { Step = 4; Notify(); },
            _ => CanInteract && HasSavedAccount &&
                !Profile.Settings.HasUnsavedChanges);
        CloseCommand = new RelayCommand(
            _ => RequestClose(), _ => !IsBusy);
        KeepCommand = new RelayCommand(_ =>
        { PendingClose = false; Notify(); });
        DiscardCloseCommand = new RelayCommand(
            _ => CloseRequested?.Invoke(this, EventArgs.Empty),
            _ => !IsBusy);
        // Every event from the source, the profile or the guard goes through OnChanged, so the
        // review snapshot is rechecked before the UI refreshes; Dispose removes these same
        // handlers.
        Source.PropertyChanged += OnChanged;
        Source.Accounts.CollectionChanged += OnRowsChanged;
        Profile.PropertyChanged += OnChanged;
        _guard.PropertyChanged += OnChanged;
    }
    public AccountImportViewModel Source { get; }
    public AccountsPresentationModel Profile { get; }
    public int Step { get; private set; }
    public bool IsSource => Step == 0;
    public bool IsReview => Step == 1;
    public bool IsPhones => Step == 2;
    public bool IsOperations => Step == 3;
    public bool IsResult => Step == 4;
    public bool IsProfile => Step == 5;
    public bool IsWizard => !IsProfile;
    public bool HasNext => Step is 0 or 2 or 3;
    public bool PendingClose { get; private set; }
    public bool HasLoaded { get; private set; }
    public bool HasSavedAccount => Source.ImportedAccountId is not null;
    public bool HasChanges => Source.HasChanges ||
        Profile.IsProfileOpen;
    /// <summary>
    /// True while an import outcome is unknown, a guarded write is unconfirmed, or a saved account
    /// has no confirmed identity or open profile. Only ReconcileCommand stays enabled in that
    /// state, because it checks CanAccess and IsBusy rather than CanInteract.
    /// </summary>
    public bool NeedsReconciliation => Source.IsOutcomeUncertain ||
        _guard.HasUnconfirmed || HasSavedAccount &&
        (!_identityConfirmed || !Profile.IsProfileOpen);
    public bool CanAccess => !_disposed && Source.CanManage;
    public bool IsBusy => _busy || Source.IsBusy ||
        Profile.IsBusy || Profile.Settings.Binding.IsBusy;
    public bool CanInteract => CanAccess && !IsBusy &&
        !PendingClose && !NeedsReconciliation &&
        !Profile.Settings.IsModalOpen && !Profile.PendingDiscard;
    /// <summary>
    /// Shows the empty state only after the first load has finished, with no rows and no error, so
    /// an unloaded or failed list is not shown as empty.
    /// </summary>
    public bool IsEmpty => HasLoaded && !Source.IsBusy &&
        Source.Accounts.Count == 0 &&
        string.IsNullOrWhiteSpace(Source.ErrorMessage);
    public bool HasDraft => Profile.Settings.HasUnsavedChanges ||
        Profile.Draft?.IsDirty == true ||
        Profile.Settings.Binding.IsDirty;
    /// <summary>
    /// Step 0 needs an importable selection, and steps 2 and 3 need no unsaved draft. The
    /// conditional is parsed as Step == 0 ? ... : (Step is 2 or 3 &amp;&amp; !HasDraft), so steps
    /// 1, 4 and 5 never advance here.
    /// </summary>
    public bool CanAdvance => CanInteract && (Step == 0
        ? Source.SelectedAccount?.CanImport == true
        : Step is 2 or 3 && !HasDraft);
    public string? Error { get; private set; }
    public string StepLabel => Step switch
    {
        0 => ReplacementText.C3SourceStep,
        1 => ReplacementText.C3ReviewStep,
        2 => ReplacementText.C3PhonesStep,
        3 => ReplacementText.C3OperationsStep,
        4 => ReplacementText.C3ResultStep,
        _ => ReplacementText.C3ProfileStep
    };
    public string SavedSummary
    {
        get
        {
            AccountDetailsViewModel? detail = Profile.Identity;
            // Format arguments are, in order, the account id and the phone, operation and group
            // counts of the loaded profile.
            return detail is null ? ReplacementText.C3NothingSaved :
                string.Format(CultureInfo.CurrentCulture,
                    ReplacementText.C3SavedSummary,
                    detail.NotificationAccountId, detail.Phones.Count,
                    detail.Operations.Count, detail.Groups.Count);
        }
    }
    public RelayCommand NextCommand { get; }
    public RelayCommand BackCommand { get; }
    public AsyncRelayCommand SaveAccountCommand { get; }
    public AsyncRelayCommand ReconcileCommand { get; }
    public AsyncRelayCommand OpenExistingCommand { get; }
    public RelayCommand OpenProfileCommand { get; }
    public RelayCommand FinishLaterCommand { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand KeepCommand { get; }
    public RelayCommand DiscardCloseCommand { get; }
    public event EventHandler? CloseRequested;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// HasLoaded is set only after Source.LoadAsync finishes, so if the load throws, IsEmpty stays
    /// false.
    /// </summary>
    public async Task LoadAsync() { await Source.LoadAsync(); HasLoaded = true; Notify(); }
    private void Next()
    {
        if (!CanAdvance) return;
        Error = null;
        // Leaving step 0 records the candidate and access version that SaveAccountAsync will
        // require. Steps 2 and 3 just increment, and step 1 moves on only through a successful
        // save.
        if (Step == 0) { _review = Source.SelectedAccount; _reviewAccess = Source.AccessVersion; Step = 1; }
        else Step++;
        Notify();
    }
    public async Task SaveAccountAsync()
    {
        // Cancels silently if the selection or access version has changed since review, so a
        // different or stale candidate is never imported.
        if (!CanInteract || Step != 1 || _review is null ||
            !ReferenceEquals(_review, Source.SelectedAccount) ||
            _reviewAccess != Source.AccessVersion) return;
        _busy = true; Notify();
        try
        {
            await Source.ImportSelectedAsync();
            // On success the wizard goes to phones only after the stored record checks out. With
            // no id and a known outcome it returns to step 0. With an uncertain outcome it stays
            // at step 1, and NeedsReconciliation then forces a reconcile.
            if (Source.ImportedAccountId is { } id && CanAccess &&
                _reviewAccess == Source.AccessVersion)
                await OpenSavedAsync(id, _review, 2);
            else if (!Source.IsOutcomeUncertain)
                Step = 0;
        }
        catch (Exception) { Error = ReplacementText.C3ReadFailed; }
        finally { _busy = false; Notify(); }
    }
    private async Task OpenSavedAsync(
        long id, ExchangeAccountCandidateViewModel expected, int step)
    {
        // Cleared first so a failed or abandoned open leaves the account needing reconciliation.
        _identityConfirmed = false;
        long access = Source.AccessVersion;
        AccountDetails? details = await _reader.ReadDetailsAsync(id, default);
        // If access changed or the model was disposed during the read, it returns without error or
        // step change.
        if (!CanAccess || access != Source.AccessVersion) return;
        // step == 5 lets an existing account flagged for source review open in the profile, while
        // wizard steps reject it.
        if (details is null || !MatchesSource(
                details, expected, id, step == 5))
        { Error = ReplacementText.C3IdentityMismatch; return; }
        // Summary counts are phones that are enabled, groups where both link and group are
        // enabled, and operations that are enabled.
        AccountRowViewModel row = new(new AccountListItem(
            id, details.ExchangeAccountId, details.SourceSchema,
            details.AccountNumber, details.AccountName,
            details.IsEnabled, details.AutoReplyEnabled,
            details.Phones.Count(phone => phone.IsEnabled),
            details.Groups.Count(group =>
                group.LinkEnabled && group.GroupEnabled),
            details.Operations.Count(operation =>
                operation.IsEnabled), null))
        { RowVersion = details.RowVersion };
        await Profile.OpenAsync(row);
        // Checked again against the identity the profile loaded itself, since it may differ from
        // the details read above.
        if (CanAccess && access == Source.AccessVersion &&
            MatchesSource(Profile.Identity, expected,
                id, step == 5))
        {
            _identityConfirmed = true;
            Step = step;
            Notify();
        }
        else if (CanAccess && access == Source.AccessVersion)
            Error = ReplacementText.C3IdentityMismatch;
    }
    /// <summary>
    /// View-model overload; the body is the same as the domain overload below. The id must match,
    /// source identity and schema compare case-insensitively, and the exchange id is compared as
    /// text, so a candidate id of 42 must equal the stored string "42".
    /// </summary>
    private static bool MatchesSource(
        AccountDetailsViewModel? details,
        ExchangeAccountCandidateViewModel expected, long id,
        bool allowSourceReview) => details is
    { NotificationAccountId: var recordId }
    && recordId == id &&
        (allowSourceReview || !details.SourceReviewRequired) &&
        string.Equals(details.SourceIdentity,
            expected.SourceIdentity, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(details.SourceSchema,
            expected.SourceSchema, StringComparison.OrdinalIgnoreCase) &&
        details.SourceAccountKey == expected.SourceAccountKey &&
        details.ExchangeAccountId ==
        expected.ExchangeAccountId.ToString(
            CultureInfo.InvariantCulture);
    private static bool MatchesSource(
        AccountDetails? details,
        ExchangeAccountCandidateViewModel expected, long id,
        bool allowSourceReview) => details is
    { NotificationAccountId: var recordId }
    && recordId == id &&
        (allowSourceReview || !details.SourceReviewRequired) &&
        string.Equals(details.SourceIdentity,
            expected.SourceIdentity, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(details.SourceSchema,
            expected.SourceSchema, StringComparison.OrdinalIgnoreCase) &&
        details.SourceAccountKey == expected.SourceAccountKey &&
        details.ExchangeAccountId ==
        expected.ExchangeAccountId.ToString(
            CultureInfo.InvariantCulture);
    /// <summary>
    /// Opens a stored account straight into the profile, with source-review accounts allowed.
    /// </summary>
    private async Task OpenExistingAsync()
    {
        if (!CanInteract || Source.SelectedAccount is not
                { ExistingNotificationAccountId: { } id } existing) return;
        _busy = true; Notify();
        try { await OpenSavedAsync(id, existing, 5); }
        catch (Exception) { Error = ReplacementText.C3ReadFailed; }
        finally { _busy = false; Notify(); }
    }
    public async Task ReconcileAsync()
    {
        // Runs one branch in priority order: first an uncertain import outcome, then an
        // unconfirmed saved identity, then unconfirmed guarded writes.
        if (!CanAccess || IsBusy || !NeedsReconciliation) return;
        long access = Source.AccessVersion;
        _busy = true; Error = null; Notify();
        try
        {
            if (Source.IsOutcomeUncertain && Source.PendingCandidate is {} candidate)
            {
                IReadOnlyList<AccountImportPreviewItem> preview =
                    await _imports.PreviewAsync([candidate], default);
                // Accepts only a preview with exactly one row; an empty or multi-row result falls
                // through to the Unconfirmed error.
                AccountImportPreviewItem? row = preview.Count == 1 ? preview[0] : null;
                if (!CanAccess || access != Source.AccessVersion)
                    return;
                // The import counts as having happened only when the preview reports an existing
                // record with id and reason EXISTING_MATCH for the same candidate.
                if (row is { Status: AccountImportStatus.Existing,
                        ExistingNotificationAccountId: { } imported,
                        ReasonCode: "EXISTING_MATCH" } &&
                    row.Candidate == candidate)
                {
                    await OpenSavedAsync(imported,
                        new ExchangeAccountCandidateViewModel(row),
                        2);
                    // The source is told of the imported id only if the reopened profile passed
                    // the identity check.
                    if (_identityConfirmed && CanAccess &&
                        access == Source.AccessVersion)
                        Source.ConfirmImportedIdentity(imported);
                }
                else Error = ReplacementText.C3Unconfirmed;
            }
            else if (Source.ImportedAccountId is { } saved &&
                !(_identityConfirmed && Profile.IsProfileOpen) &&
                _review is not null)
            {
                // Re-runs the identity check for an account saved during this session; if no
                // review candidate is held, nothing is done.
                await OpenSavedAsync(saved, _review, 2);
            }
            else if (_guard.HasUnconfirmed)
            {
                // Read before reconciling, so the reload uses the value as it was before the guard
                // call.
                bool phone = _guard.IsPhonePending;
                if (await _guard.ReconcileAsync(default) && CanAccess &&
                    access == Source.AccessVersion)
                {
                    // Returns with no error when no profile details are loaded, leaving nothing to
                    // refresh.
                    if (Profile.Model.Details is null) return;
                    if (await Profile.Model.ReloadCreationAsync(phone) &&
                        Profile.Model.Details is { } refreshed &&
                        _guard.CompleteRefresh(refreshed))
                        return;
                    Error = ReplacementText.C3ReadFailed;
                }
                else Error = ReplacementText.C3Unconfirmed;
            }
        }
        catch (Exception) { Error = ReplacementText.C3ReadFailed; }
        finally { _busy = false; Notify(); }
    }
    /// <summary>
    /// Each call handles one layer: first an open binding dialog, then a pending discard, then an
    /// unsaved draft (asking for confirmation), and only after that the close request.
    /// </summary>
    public void RequestClose()
    {
        if (IsBusy) return;
        if (Profile.Settings.Binding.IsOpen) Profile.Settings.Binding.CloseCommand.Execute(null);
        else if (Profile.PendingDiscard) Profile.KeepCommand.Execute(null);
        else if (HasDraft) { PendingClose = true; Notify(); }
        else CloseRequested?.Invoke(this, EventArgs.Empty);
    }
    private void OnChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Leaves the review step when the access version changes, so no save can go ahead on the
        // stale snapshot.
        if (Step == 1 && _reviewAccess != Source.AccessVersion)
        { _review = null; Step = 0; }
        Notify();
    }
    private void OnRowsChanged(object? sender, NotifyCollectionChangedEventArgs args) => Notify();
    private void Notify()
    {
        // A null property name tells bindings that every property changed, since most properties
        // here are computed from other objects.
        PropertyChanged?.Invoke(this, new(null));
        NextCommand?.RaiseCanExecuteChanged();
        BackCommand?.RaiseCanExecuteChanged();
        SaveAccountCommand?.RaiseCanExecuteChanged();
        ReconcileCommand?.RaiseCanExecuteChanged();
        OpenExistingCommand?.RaiseCanExecuteChanged();
        OpenProfileCommand?.RaiseCanExecuteChanged();
        FinishLaterCommand?.RaiseCanExecuteChanged();
        CloseCommand?.RaiseCanExecuteChanged();
        DiscardCloseCommand?.RaiseCanExecuteChanged();
    }
    public void Dispose()
    {
        // Set before anything else so any async method still running sees CanAccess as false after
        // its next await and stops.
        _disposed = true;
        Source.PropertyChanged -= OnChanged;
        Source.Accounts.CollectionChanged -= OnRowsChanged;
        Profile.PropertyChanged -= OnChanged;
        _guard.PropertyChanged -= OnChanged;
        Profile.Dispose();
        Source.Dispose();
        Profile.Model.Dispose();
    }
}
