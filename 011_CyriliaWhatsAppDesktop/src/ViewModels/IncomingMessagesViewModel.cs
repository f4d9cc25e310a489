/*
 * Pages incoming messages from a read store into a bindable list, loads the details of the
 * selected row, and gates every read on the operational authorization policy. Filters are
 * validated and frozen into a page request on the first page, and each later page reuses that
 * request with a cursor taken from the last loaded row. Two counters keep responses from landing
 * in the wrong state: an access version that moves whenever read permission flips, and a details
 * version that moves on every selection change or details load. When permission flips, the whole
 * list is reset, and a load already running is followed by a fresh first-page load once it
 * finishes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Cyrilia.WhatsApp.Application.Messages;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Presentation.Inbox;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Domain.AutoReply;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// A null Value is the option that applies no state filter.
/// </summary>
public sealed record IncomingMessageStateFilterOption(
    IncomingMessageState? Value,
    string Label);

public sealed class IncomingMessagesViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Also used to detect further pages: a page that comes back exactly full means another request
    /// may return more.
    /// </summary>
    private const int PageSize = 100;
    private readonly IIncomingMessageReadStore _store;
    private readonly ILogger _logger;
    private readonly IOperationalAuthorizationPolicy _authorization;
    private bool _isLoading;
    private bool _isDetailsLoading;
    /// <summary>
    /// Details responses that carry an older value than this are ignored, so a slow reply for a
    /// previous selection cannot overwrite the current one.
    /// </summary>
    private long _detailsRequestVersion;
    private bool _hasLoaded;
    private bool _hasMore = true;
    private long? _beforeMessageId;
    private string? _errorMessage;
    private string? _detailsErrorMessage;
    private IncomingMessageRowViewModel? _selectedMessage;
    private IncomingMessageDetailsViewModel? _details;
    private DateTime? _filterFromDate;
    private DateTime? _filterToDate;
    private IncomingMessageStateFilterOption? _selectedStateFilter;
    private string _filterSender = string.Empty;
    private string _filterConversation = string.Empty;
    private string _filterEventId = string.Empty;
    private bool _readAllowed;
    /// <summary>
    /// Incremented only in OnAccessChanged, when read permission actually flips; page and details
    /// loads compare against it to drop results fetched under the old permission.
    /// </summary>
    private long _accessVersion;
    /// <summary>
    /// The access version that the running page load started under.
    /// </summary>
    private long _readVersion;
    /// <summary>
    /// Set when a load is requested while another runs under an older access version; the running
    /// load's finally block then starts a fresh first page.
    /// </summary>
    private bool _reloadAfterRead;
    /// <summary>
    /// Filter snapshot taken by LoadFirstPageAsync; later pages reuse it, so edits in the filter
    /// boxes have no effect until filters are applied again.
    /// </summary>
    private IncomingMessagePageRequest? _appliedRequest;

    public ObservableCollection<IncomingMessageRowViewModel> Messages { get; } = new();

    public IncomingMessagesViewModel(
        IIncomingMessageReadStore store,
        ILogger? logger = null,
        IOperationalAuthorizationPolicy? authorization = null)
    {
        _store = store;
        _logger = logger ?? NullLogger.Instance;
        _authorization = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
        // The no-filter option comes first, followed by one option per enum value.
        StateFilterOptions = new ObservableCollection<IncomingMessageStateFilterOption>(
            new[] { new IncomingMessageStateFilterOption(null, "كل الحالات") }
                .Concat(Enum.GetValues(typeof(IncomingMessageState)).Cast<IncomingMessageState>()
                    .Select(state => new IncomingMessageStateFilterOption(state, IncomingMessageLabels.State(state)))));
        // CreatePageRequest dereferences this selection, so it starts on the no-filter option
        // rather than null.
        _selectedStateFilter = StateFilterOptions[0];
        // Each command passes the policy, the operation and DenyRead to AsyncRelayCommand
        // alongside its can-execute predicate.
        RefreshCommand = new AsyncRelayCommand(
            () => LoadFirstPageAsync(CancellationToken.None),
            () => !IsLoading && IsAvailable,
            _authorization,
            OperationalOperation.ViewIncomingMessages,
            DenyRead);
        LoadMoreCommand = new AsyncRelayCommand(
            () => LoadMoreAsync(CancellationToken.None),
            () => !IsLoading && HasMore && IsAvailable,
            _authorization,
            OperationalOperation.ViewIncomingMessages,
            DenyRead);
        LoadSelectedDetailsCommand = new AsyncRelayCommand(
            () => LoadSelectedDetailsAsync(CancellationToken.None),
            () => SelectedMessage is not null && !IsDetailsLoading && IsAvailable,
            _authorization,
            OperationalOperation.ViewIncomingMessages,
            DenyRead);
        ApplyFiltersCommand = new AsyncRelayCommand(
            () => LoadFirstPageAsync(CancellationToken.None),
            () => !IsLoading && IsAvailable,
            _authorization,
            OperationalOperation.ViewIncomingMessages,
            DenyRead);
        // Baseline that OnAccessChanged compares against, so only a real change of permission
        // triggers a reset.
        _readAllowed = CanRead;
        _authorization.Changed += OnAccessChanged;
    }

    public ObservableCollection<IncomingMessageStateFilterOption> StateFilterOptions { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand LoadMoreCommand { get; }
    public AsyncRelayCommand LoadSelectedDetailsCommand { get; }
    public AsyncRelayCommand ApplyFiltersCommand { get; }

    public bool IsAvailable => _store is not null;

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            _isLoading = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsEmpty));
            // Every command's availability depends on loading state, so all of them are
            // re-queried.
            RaiseCommands();
        }
    }

    public bool IsDetailsLoading
    {
        get => _isDetailsLoading;
        private set
        {
            _isDetailsLoading = value;
            OnPropertyChanged();
            LoadSelectedDetailsCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Requires a completed load, so the list is not reported empty before anything was fetched.
    /// </summary>
    public bool IsEmpty => _hasLoaded && !IsLoading && Messages.Count == 0;

    public bool HasMore
    {
        get => _hasMore;
        private set
        {
            _hasMore = value;
            OnPropertyChanged();
            LoadMoreCommand.RaiseCanExecuteChanged();
        }
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set { _errorMessage = value; OnPropertyChanged(); }
    }

    public string? DetailsErrorMessage
    {
        get => _detailsErrorMessage;
        private set { _detailsErrorMessage = value; OnPropertyChanged(); }
    }

    public IncomingMessageRowViewModel? SelectedMessage
    {
        get => _selectedMessage;
        set
        {
            // Reassigning the same row does nothing; any real change invalidates in-flight details
            // for the old row and clears what was shown.
            if (ReferenceEquals(_selectedMessage, value)) return;
            _selectedMessage = value;
            _detailsRequestVersion++;
            IsDetailsLoading = false;
            Details = null;
            DetailsErrorMessage = null;
            OnPropertyChanged();
            LoadSelectedDetailsCommand.RaiseCanExecuteChanged();
        }
    }

    public IncomingMessageDetailsViewModel? Details
    {
        get => _details;
        private set { _details = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasDetails)); }
    }

    public bool HasDetails => Details is not null;

    public string FilterSender
    {
        get => _filterSender;
        set { _filterSender = value ?? string.Empty; OnPropertyChanged(); }
    }

    public string FilterConversation
    {
        get => _filterConversation;
        set { _filterConversation = value ?? string.Empty; OnPropertyChanged(); }
    }

    public string FilterEventId
    {
        get => _filterEventId;
        set { _filterEventId = value ?? string.Empty; OnPropertyChanged(); }
    }
    public DateTime? FilterFromDate { get => _filterFromDate; set { _filterFromDate = value; OnPropertyChanged(); } }
    public DateTime? FilterToDate { get => _filterToDate; set { _filterToDate = value; OnPropertyChanged(); } }
    public IncomingMessageStateFilterOption? SelectedStateFilter { get => _selectedStateFilter; set { _selectedStateFilter = value; OnPropertyChanged(); } }

    /// <summary>
    /// Loads only until the first successful page.
    /// </summary>
    public async Task EnsureLoadedAsync(CancellationToken cancellationToken = default)
    {
        if (!EnsureReadAccess() || _hasLoaded) return;
        if (IsLoading)
        {
            // Example: a load started at access version 3 and permission has since flipped to 4,
            // so 3 != 4 queues a reload instead of trusting that load.
            _reloadAfterRead |= _readVersion != _accessVersion;
            return;
        }
        await LoadFirstPageAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// If filter validation fails, the current list, cursor and applied request stay as they were
    /// and only ErrorMessage changes.
    /// </summary>
    public async Task LoadFirstPageAsync(CancellationToken cancellationToken)
    {
        if (!EnsureReadAccess()) return;
        if (IsLoading)
        {
            _reloadAfterRead |= _readVersion != _accessVersion;
            return;
        }
        if (!TryCreatePageRequest(out var request)) return;
        _appliedRequest = request;
        _beforeMessageId = null;
        HasMore = true;
        Messages.Clear();
        // Clearing the selection also clears the shown details through the setter.
        SelectedMessage = null;
        await LoadMoreAsync(cancellationToken).ConfigureAwait(true);
    }

    public async Task LoadMoreAsync(CancellationToken cancellationToken)
    {
        if (!EnsureReadAccess() || IsLoading || !HasMore) return;
        IsLoading = true;
        // Captures the access version both locally, for the staleness checks, and in _readVersion,
        // for callers that arrive while this load runs.
        var version = _readVersion = _accessVersion;
        ErrorMessage = null;
        try
        {
            // Rebuilds the request from current filters when none is applied, as after an access
            // reset; invalid filters end the load with the error already set.
            _appliedRequest ??= TryCreatePageRequest(out var request) ? request : null;
            if (_appliedRequest is null) return;
            var page = _appliedRequest with { BeforeMessageId = _beforeMessageId };
            var loaded = await _store.ReadPageAsync(page, cancellationToken).ConfigureAwait(true);
            // Drops the page if permission was lost or changed while awaiting the store.
            if (!IsReadCurrent(version)) return;
            foreach (var item in loaded) Messages.Add(new IncomingMessageRowViewModel(item));
            // An empty page leaves the cursor where it was.
            if (loaded.Count > 0) _beforeMessageId = loaded[loaded.Count - 1].Id;
            // Example: 100 rows sets HasMore true and 37 sets it false; if the total is a multiple
            // of 100, one extra request returns 0 rows and ends paging.
            HasMore = loaded.Count == PageSize;
            _hasLoaded = true;
            OnPropertyChanged(nameof(IsEmpty));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
        catch (Exception exception)
        {
            if (IsReadCurrent(version))
                ErrorMessage = DesktopUiFailureReporter.Capture(_logger, exception, "IncomingMessages.Load", "INCOMING_MESSAGES_LOAD_FAILED", ReplacementText.IncomingLoadFailed, "تحقق من الاتصال ثم أعد المحاولة.").DisplayText;
        }
        finally
        {
            IsLoading = false;
            // Runs after IsLoading is cleared, because LoadFirstPageAsync would otherwise hit its
            // IsLoading guard and only queue another reload.
            if (_reloadAfterRead)
            {
                _reloadAfterRead = false;
                if (CanRead)
                    await LoadFirstPageAsync(CancellationToken.None).ConfigureAwait(true);
            }
        }
    }

    public async Task LoadSelectedDetailsAsync(CancellationToken cancellationToken = default)
    {
        if (!EnsureReadAccess() || SelectedMessage is null || IsDetailsLoading) return;
        var decision = _authorization.Authorize(OperationalOperation.ViewIncomingMessages);
        if (!decision.Allowed)
        {
            DenyRead(decision);
            return;
        }

        // Captures the access version, row id and a new details version before awaiting, so the
        // reply can be checked against all three.
        var version = _accessVersion;
        var messageId = SelectedMessage.Id;
        var requestVersion = ++_detailsRequestVersion;
        IsDetailsLoading = true;
        Details = null;
        DetailsErrorMessage = null;
        try
        {
            var details = await _store.ReadDetailsAsync(messageId, cancellationToken).ConfigureAwait(true);
            // Discards the result if permission changed, a newer details request started, or the
            // selection moved to another row.
            if (!IsReadCurrent(version) || requestVersion != _detailsRequestVersion || SelectedMessage?.Id != messageId)
                return;
            // A reply for a different id is not shown.
            if (details is not null && details.Id != messageId)
            {
                DetailsErrorMessage = InboxText.DetailsChanged;
                return;
            }

            Details = details is null ? null : new IncomingMessageDetailsViewModel(details);
            // A null reply means the store has no such message.
            if (details is null) DetailsErrorMessage = ReplacementText.MessageMissing;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
        catch (Exception exception)
        {
            if (!IsReadCurrent(version) || requestVersion != _detailsRequestVersion)
                return;

            DetailsErrorMessage = DesktopUiFailureReporter.Capture(_logger, exception, "IncomingMessages.LoadDetails", "INCOMING_MESSAGE_DETAILS_LOAD_FAILED", "تعذر تحميل تفاصيل الرسالة الواردة.", "أعد تحميل القائمة ثم أعد المحاولة.").DisplayText;
        }
        finally
        {
            // A newer request owns the flag, so only the latest one clears it.
            if (requestVersion == _detailsRequestVersion)
                IsDetailsLoading = false;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void RaiseCommands()
    {
        RefreshCommand.RaiseCanExecuteChanged();
        LoadMoreCommand.RaiseCanExecuteChanged();
        LoadSelectedDetailsCommand.RaiseCanExecuteChanged();
        ApplyFiltersCommand.RaiseCanExecuteChanged();
    }
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new(propertyName));

    private void DenyRead(OperationalAuthorizationDecision decision)
    {
        ErrorMessage = DesktopUiFailureReporter.AuthorizationDenied(_logger, OperationalOperation.ViewIncomingMessages, decision).DisplayText;
    }

    /// <summary>
    /// Asks the policy on every read, so it always reflects the current permission.
    /// </summary>
    public bool CanRead => IsAvailable
        && _authorization.Authorize(OperationalOperation.ViewIncomingMessages).Allowed;

    /// <summary>
    /// True only while read is still allowed and no access flip happened since the captured
    /// version.
    /// </summary>
    private bool IsReadCurrent(long version) => CanRead && version == _accessVersion;

    /// <summary>
    /// Authorization is checked before store availability, so a denied user sees the denial message
    /// rather than the unavailable one.
    /// </summary>
    private bool EnsureReadAccess()
    {
        var decision = _authorization.Authorize(OperationalOperation.ViewIncomingMessages);
        if (!decision.Allowed)
        {
            DenyRead(decision);
            return false;
        }

        if (_store is null)
        {
            ErrorMessage = InboxText.Unavailable;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns false with ErrorMessage set instead of throwing; the request is only valid when true
    /// is returned.
    /// </summary>
    private bool TryCreatePageRequest(out IncomingMessagePageRequest request)
    {
        request = null!;
        var from = FilterFromDate?.Date;
        var to = FilterToDate?.Date;
        // Lifted comparison: if either date is unset this is false, so open-ended ranges pass; a
        // from-day of 5 and a to-day of 2 are rejected.
        if (from > to)
        {
            ErrorMessage = InboxText.InvalidDates;
            return false;
        }
        // CreatePageRequest adds one day to the to-date, which cannot be done on the last
        // representable day.
        if (to == DateTime.MaxValue.Date)
        {
            ErrorMessage = InboxText.DateOutOfRange;
            return false;
        }
        try
        {
            request = CreatePageRequest();
            return true;
        }
        catch (ArgumentException)
        {
            ErrorMessage = InboxText.DateOutOfRange;
            return false;
        }
    }
    /// <summary>
    /// Dates become a half-open UTC range: from is the start of the from-day and to is the start of
    /// the day after the to-day, so picking the same day for both covers that whole local day.
    /// </summary>
    private IncomingMessagePageRequest CreatePageRequest()
    {
        const int limit = PageSize;
        long? before = null;
        // A null Value applies no state filter.
        var state = SelectedStateFilter!.Value;
        var sender = FilterSender;
        var conversation = FilterConversation;
        var eventId = FilterEventId;
        // ToUniversalTime treats a value of unspecified kind as local time.
        var from = FilterFromDate?.Date.ToUniversalTime();
        var to = FilterToDate?.Date.AddDays(1).ToUniversalTime();
        return new IncomingMessagePageRequest(limit, before, state, sender, conversation, eventId, from, to);
    }
    /// <summary>
    /// Raised by the policy; resets only when the read decision really changes, and always
    /// re-queries the commands.
    /// </summary>
    private void OnAccessChanged(object? sender, EventArgs args)
    {
        var allowed = CanRead;
        if (allowed != _readAllowed)
        {
            _readAllowed = allowed;
            // Both versions move so that page and details responses already in flight are dropped
            // on arrival.
            _accessVersion++;
            _detailsRequestVersion++;
            _hasLoaded = false;
            _appliedRequest = null;
            _beforeMessageId = null;
            Messages.Clear();
            SelectedMessage = null;
            Details = null;
            DetailsErrorMessage = null;
            IsDetailsLoading = false;
            ErrorMessage = null;
            // While denied, paging stays off; when allowed again, the next load starts from a
            // clean first page.
            HasMore = allowed;
            // A null property name tells bindings that every property may have changed.
            OnPropertyChanged(null);
        }
        RaiseCommands();
    }
}
