/*
 * Backs a paged, filterable list of incoming messages read from an optional read store. Loading
 * goes through LoadFirstPageAsync, which resets the cursor and the list. It then calls
 * LoadMoreAsync, which fetches up to PageSize rows older than the last seen message id and appends
 * them. Details for the selected row load separately, with their own busy flag and error text. All
 * four commands share the authorization policy and the DenyRead handler, and their can-execute
 * state is re-raised when the loading flags, HasMore or the selection change. Without a store the
 * view reports itself unavailable and never queries.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Cyrilia.WhatsApp.Application.Messages;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Domain.AutoReply;
using Cyrilia.WhatsApp.Observability;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class IncomingMessagesViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Rows requested per query. A page with exactly this many rows is taken to mean more may
    /// follow, so a 100-row page keeps Load more enabled and a 37-row page turns it off.
    /// </summary>
    private const int PageSize = 100;

    private readonly IIncomingMessageReadStore? _store;
    private readonly ILogger _logger;
    private readonly IOperationalAuthorizationPolicy _authorization;
    private bool _isLoading;
    private bool _isDetailsLoading;
    private bool _hasLoaded;
    /// <summary>
    /// Keyset cursor: the Id of the last appended row, sent with the next page request. Null means
    /// start from the newest.
    /// </summary>
    private long? _beforeMessageId;
    /// <summary>
    /// Starts true so the first LoadMoreAsync call is not short-circuited. It is cleared when a
    /// page comes back short or when the store is missing.
    /// </summary>
    private bool _hasMore = true;
    private string? _errorMessage;
    private string? _detailsErrorMessage;
    private IncomingMessageRowViewModel? _selectedMessage;
    private IncomingMessageDetailsViewModel? _details;
    private string _filterSender = string.Empty;
    private string _filterConversation = string.Empty;
    private string _filterEventId = string.Empty;
    private DateTime? _filterFromDate;
    private DateTime? _filterToDate;
    private IncomingMessageStateFilterOption _selectedStateFilter;

    public IncomingMessagesViewModel(
        IIncomingMessageReadStore? store,
        ILogger? logger = null,
        IOperationalAuthorizationPolicy? authorization = null)
    {
        _store = store;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        _authorization = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
        // The first option has a null Value and so applies no state filter. The rest are one per
        // IncomingMessageState value, in the order Enum.GetValues returns them, labelled by
        // IncomingMessageLabels.
        StateFilterOptions = new ObservableCollection<IncomingMessageStateFilterOption>(new[]
        {
            new IncomingMessageStateFilterOption(null, "كل الحالات")
        }.Concat(Enum.GetValues(typeof(IncomingMessageState)).Cast<IncomingMessageState>().Select(state =>
            new IncomingMessageStateFilterOption(state, IncomingMessageLabels.State(state)))));
        // Defaults to the unfiltered option so the first load returns every state.
        _selectedStateFilter = StateFilterOptions[0];
        // Refresh and ApplyFilters run the same reload. Every command is given the
        // ViewIncomingMessages operation and DenyRead as its refusal handler.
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
    }

    public ObservableCollection<IncomingMessageRowViewModel> Messages { get; } = new();

    public ObservableCollection<IncomingMessageStateFilterOption> StateFilterOptions { get; }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand LoadMoreCommand { get; }
    public AsyncRelayCommand LoadSelectedDetailsCommand { get; }
    public AsyncRelayCommand ApplyFiltersCommand { get; }

    /// <summary>
    /// Only the presence of a store decides availability, and every command's can-execute checks
    /// it.
    /// </summary>
    public bool IsAvailable => _store is not null;
    public bool IsLoading
    {
        get => _isLoading;
        // Flipping the flag also re-evaluates IsEmpty and re-raises can-execute on all four
        // commands.
        private set { _isLoading = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsEmpty)); RaiseCommands(); }
    }

    public bool IsDetailsLoading
    {
        get => _isDetailsLoading;
        private set { _isDetailsLoading = value; OnPropertyChanged(); LoadSelectedDetailsCommand.RaiseCanExecuteChanged(); }
    }

    /// <summary>
    /// False until a load has succeeded or the store was found missing, so an unloaded view is not
    /// shown as empty.
    /// </summary>
    public bool IsEmpty => _hasLoaded && !IsLoading && Messages.Count == 0;
    public bool HasMore
    {
        get => _hasMore;
        private set { _hasMore = value; OnPropertyChanged(); LoadMoreCommand.RaiseCanExecuteChanged(); }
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
        // A new selection drops the previous row's details and details error. Details are not
        // fetched here; LoadSelectedDetailsCommand fetches them.
        set { _selectedMessage = value; Details = null; DetailsErrorMessage = null; OnPropertyChanged(); LoadSelectedDetailsCommand.RaiseCanExecuteChanged(); }
    }

    public IncomingMessageDetailsViewModel? Details
    {
        get => _details;
        private set { _details = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasDetails)); }
    }

    public bool HasDetails => Details is not null;
    /// <summary>
    /// Null input is stored as empty text, so the page request never carries a null text filter.
    /// </summary>
    public string FilterSender { get => _filterSender; set { _filterSender = value ?? string.Empty; OnPropertyChanged(); } }
    public string FilterConversation { get => _filterConversation; set { _filterConversation = value ?? string.Empty; OnPropertyChanged(); } }
    public string FilterEventId { get => _filterEventId; set { _filterEventId = value ?? string.Empty; OnPropertyChanged(); } }
    public DateTime? FilterFromDate { get => _filterFromDate; set { _filterFromDate = value; OnPropertyChanged(); } }
    public DateTime? FilterToDate { get => _filterToDate; set { _filterToDate = value; OnPropertyChanged(); } }
    public IncomingMessageStateFilterOption SelectedStateFilter { get => _selectedStateFilter; set { _selectedStateFilter = value; OnPropertyChanged(); } }

    /// <summary>
    /// Loads once: after a load has succeeded, later calls return at once. A failed load leaves
    /// _hasLoaded false, so the next call retries.
    /// </summary>
    public async Task EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        if (_hasLoaded)
        {
            return;
        }

        if (_store is null)
        {
            _hasLoaded = true;
            HasMore = false;
            ErrorMessage = "عرض الرسائل الواردة غير مهيأ.";
            OnPropertyChanged(nameof(IsEmpty));
            return;
        }

        // Resumes on the captured context, so later updates to Messages and the bound properties
        // happen there.
        await LoadFirstPageAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Resets the cursor, sets HasMore back to true, and clears the list and selection before
    /// fetching. Filters changed since the last load therefore apply from the newest row onward.
    /// </summary>
    public async Task LoadFirstPageAsync(CancellationToken cancellationToken)
    {
        _beforeMessageId = null;
        HasMore = true;
        Messages.Clear();
        SelectedMessage = null;
        Details = null;
        await LoadMoreAsync(cancellationToken).ConfigureAwait(true);
    }

    public async Task LoadMoreAsync(CancellationToken cancellationToken)
    {
        // Returns without effect when there is no store, a load is already running, or the last
        // page was short. This keeps two appends from interleaving.
        if (_store is null || IsLoading || !HasMore)
        {
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // Each date is cut to midnight and converted with ToUniversalTime. The to-date moves
            // to the next midnight so the whole chosen day is covered; for example, a to-date of
            // the 5th becomes the 6th at 00:00 before conversion.
            var fromUtc = FilterFromDate?.Date.ToUniversalTime();
            var toDateUtc = FilterToDate?.Date.AddDays(1).ToUniversalTime();
            var page = await _store.ReadPageAsync(new IncomingMessagePageRequest(
                PageSize,
                _beforeMessageId,
                SelectedStateFilter.Value,
                FilterSender,
                FilterConversation,
                FilterEventId,
                fromUtc,
                toDateUtc),
                cancellationToken).ConfigureAwait(true);
            foreach (var row in page)
            {
                Messages.Add(new IncomingMessageRowViewModel(row));
            }

            // An empty page keeps the previous cursor. HasMore then turns false, since 0 is not
            // PageSize.
            if (page.Count > 0)
            {
                _beforeMessageId = page[^1].Id;
            }

            HasMore = page.Count == PageSize;
            _hasLoaded = true;
            OnPropertyChanged(nameof(IsEmpty));
        }
        catch (Exception exception)
        {
            // Only the reporter's display text is shown. _hasLoaded stays unchanged, so
            // EnsureLoadedAsync tries again later.
            ErrorMessage = DesktopUiFailureReporter.Capture(
                _logger,
                exception,
                "IncomingMessages.Load",
                "INCOMING_MESSAGES_LOAD_FAILED",
                "تعذر تحميل الرسائل الواردة من قاعدة المنتج.",
                "تحقق من الاتصال ثم أعد المحاولة.").DisplayText;
        }
        finally
        {
            // Cleared in finally so the commands become executable again after a failure or
            // cancellation.
            IsLoading = false;
        }
    }

    public async Task LoadSelectedDetailsAsync(CancellationToken cancellationToken)
    {
        if (_store is null || SelectedMessage is null || IsDetailsLoading)
        {
            return;
        }

        IsDetailsLoading = true;
        DetailsErrorMessage = null;
        try
        {
            // The selection is captured before awaiting. If the user picks another row meanwhile,
            // the result is dropped, so one row's details never appear under another.
            var selected = SelectedMessage;
            var details = await _store.ReadDetailsAsync(selected.Id, cancellationToken).ConfigureAwait(true);
            if (!ReferenceEquals(SelectedMessage, selected))
            {
                return;
            }

            // A null result means the store no longer has that id. Details stays null and a
            // details error is shown instead.
            Details = details is null ? null : new IncomingMessageDetailsViewModel(details);
            if (details is null)
            {
                DetailsErrorMessage = "لم تعد الرسالة موجودة في قاعدة المنتج.";
            }
        }
        catch (Exception exception)
        {
            DetailsErrorMessage = DesktopUiFailureReporter.Capture(
                _logger,
                exception,
                "IncomingMessages.LoadDetails",
                "INCOMING_MESSAGE_DETAILS_LOAD_FAILED",
                "تعذر تحميل تفاصيل الرسالة الواردة.",
                "أعد تحميل القائمة ثم أعد المحاولة.").DisplayText;
        }
        finally
        {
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

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Shows the reporter's text for a refused ViewIncomingMessages check in the list error area,
    /// even when the refused command was the details load.
    /// </summary>
    private void DenyRead(OperationalAuthorizationDecision decision)
    {
        var failure = DesktopUiFailureReporter.AuthorizationDenied(
            _logger,
            OperationalOperation.ViewIncomingMessages,
            decision);
        ErrorMessage = failure.DisplayText;
    }
}

/// <summary>
/// A null Value stands for all states.
/// </summary>
public sealed record IncomingMessageStateFilterOption(IncomingMessageState? Value, string Label);
