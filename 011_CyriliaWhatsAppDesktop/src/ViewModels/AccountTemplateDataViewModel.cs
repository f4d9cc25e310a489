/*
 * Lets a user pick an account, a period, a template revision and, for transfer documents, one
 * operation, then asks the preparer to fill the template with that account's data. Three
 * generation counters (_generation, _searchGeneration, _operationGeneration) are bumped whenever
 * their inputs change, so async results that finish after a newer change are dropped. Every
 * editing setter calls Invalidate, which clears the prepared result and calls Notify. Notify
 * re-raises derived properties and command states, reloads the operation list when flagged, and
 * starts debounced automatic preparation once EnableAutomaticPreparation has been called.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Provider.Abstractions;
namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class AccountTemplateDataViewModel : INotifyPropertyChanged
{
    private readonly IAccountReadStore _accounts;
    private readonly IManualTemplateDataPreparer _preparer;
    private readonly Func<bool> _canEdit;
    private ProviderTemplateItem? _template;
    private ProviderTemplateRevision? _revision;
    private ProviderTemplateOutputType _output;
    private AccountListItem? _selected;
    /// <summary>
    /// Defaults to the first day of the current month; on the 17th, AddDays(1 - 17) moves back 16
    /// days to the 1st.
    /// </summary>
    private DateTime? _start = DateTime.Today.AddDays(1 - DateTime.Today.Day);
    private DateTime? _end = DateTime.Today;
    private string _reference = "";
    private string _search = "";
    /// <summary>
    /// Starts at the value of the first ReportKinds option.
    /// </summary>
    private string _reportKind = "TransferOutgoing";
    /// <summary>
    /// Bumped by Invalidate; a preparation result is applied only while this still equals the value
    /// captured when the preparation started.
    /// </summary>
    private int _generation;
    private int _searchGeneration;
    private bool _loading;
    private bool _searching;
    private bool _hasMore;
    private long? _before;
    private string? _error;
    private bool _automaticPreparation;
    private bool _preparationPending;
    private bool _preparationScheduled;
    /// <summary>
    /// Null when the preparer does not also browse operations; LoadOperationsAsync then reports an
    /// error instead of reading.
    /// </summary>
    private readonly IManualTemplateOperationBrowser? _operations;
    private int _operationGeneration;
    private bool _operationsLoading;
    private bool _moreOperations;
    /// <summary>
    /// Set by ResetOperations and OperationSearch, then consumed by NotifyOperations, which starts
    /// a fresh operation load.
    /// </summary>
    private bool _operationsNeedRefresh;
    private string _operationSearch = "";
    private ManualTemplateOperation? _selectedOperation;

    public AccountTemplateDataViewModel(IAccountReadStore accounts,
        IManualTemplateDataPreparer preparer, Func<bool> canEdit)
    {
        _accounts = accounts; _preparer = preparer; _canEdit = canEdit;
        _operations = preparer as IManualTemplateOperationBrowser;
        // These can-execute predicates are re-evaluated only when Notify or NotifyOperations raise
        // CanExecuteChanged.
        SearchOperationsCommand = new AsyncRelayCommand(() => LoadOperationsAsync(false, default), () => CanEdit && !_operationsLoading && NeedsReference && _selected != null);
        MoreOperationsCommand = new AsyncRelayCommand(() => LoadOperationsAsync(true, default), () => CanEdit && !_operationsLoading && _moreOperations);
        SearchCommand = new AsyncRelayCommand(() => LoadAccountsAsync(false, default), () => CanEdit && !_searching);
        MoreAccountsCommand = new AsyncRelayCommand(() => LoadAccountsAsync(true, default), () => CanEdit && !_searching && _hasMore);
        // For transfer kinds, preparation also needs a chosen operation.
        PrepareCommand = new AsyncRelayCommand(() => PrepareAsync(default), () => CanEdit && !_loading && _selected != null && _revision != null && (!NeedsReference || _selectedOperation != null));
    }
    public ObservableCollection<AccountListItem> Accounts { get; } = [];
    public AsyncRelayCommand SearchCommand { get; }
    public AsyncRelayCommand MoreAccountsCommand { get; }
    public AsyncRelayCommand PrepareCommand { get; }
    public bool CanEdit => _canEdit();
    /// <summary>
    /// Also true during the 150 ms debounce before an automatic preparation starts.
    /// </summary>
    public bool IsLoading => _loading || _preparationScheduled;
    public bool HasMoreAccounts => _hasMore;
    public PreparedAccountTemplate? Prepared { get; private set; }
    public string? Error => _error;
    public bool HasError => !string.IsNullOrEmpty(_error);
    public string Summary => Prepared?.Summary ?? (IsLoading ? "جارٍ قراءة بيانات القالب…" : "");
    public ManualTemplateDocumentKind? Kind { get; private set; }
    public string KindLabel => Kind is { } kind
        ? ManualTemplateDataPreparer.Label(kind)
        : "اختر نسخة قالب مرتبطة ببيانات الحساب";
    public bool NeedsReference => Kind is ManualTemplateDocumentKind.TransferOutgoing
        or ManualTemplateDocumentKind.TransferDisbursed;
    public bool NeedsStart => Kind is ManualTemplateDocumentKind.DetailedStatement
        or ManualTemplateDocumentKind.NotificationLog;
    public bool NeedsReportKind => Kind is ManualTemplateDocumentKind.NotificationLog;
    public IReadOnlyList<ManualReportKindOption> ReportKinds { get; } =
    [
        new("TransferOutgoing", "إرسال الحوالات"),
        new("TransferDisbursed", "صرف الحوالات"),
        new("DailyEntry", "قيود اليومية")
    ];

    public AccountListItem? SelectedAccount
    {
        get => _selected;
        set
        {
            // Writes are silently ignored while editing is not allowed, so the bound control keeps
            // the old value.
            if (!CanEdit) return;
            // Operations belong to one account, so they are cleared first; the Notify inside
            // Invalidate can then start reloading them for the new account.
            _selected = value; ResetOperations(); Invalidate(); Changed();
        }
    }
    public DateTime? PeriodStart
    {
        get => _start;
        set
        {
            if (!CanEdit) return;
            // The start date is not part of the operation request, so the operation list is kept.
            _start = value; Invalidate(); Changed();
        }
    }
    public DateTime? PeriodEnd
    {
        get => _end;
        set
        {
            if (!CanEdit) return;
            // Operations are read for the end date's year, so changing it clears and reloads them.
            _end = value; ResetOperations(); Invalidate(); Changed();
        }
    }
    public string DocumentReference
    {
        get => _reference;
        set
        {
            if (!CanEdit) return;
            _reference = value ?? ""; Invalidate(); Changed();
        }
    }
    public string ReportKind
    {
        get => _reportKind;
        set
        {
            if (!CanEdit) return;
            _reportKind = value; Invalidate(); Changed();
        }
    }
    public string Search
    {
        get => _search;
        set
        {
            if (!CanEdit) return;
            // Bumping the counter makes any in-flight account page be discarded; the list itself
            // is kept until the next search.
            _search = value ?? ""; _searchGeneration++; _hasMore = false;
            Changed(); Notify();
        }
    }
    public void SetTemplate(ProviderTemplateItem? template,
        ProviderTemplateRevision? revision,
        ProviderTemplateOutputType output)
    {
        // Kind is cleared first so a revision whose kind cannot be resolved leaves Kind null.
        _template = template; _revision = revision; _output = output; Kind = null;
        // Runs before ResolveKind because Invalidate clears _error; a resolve error set afterwards
        // stays visible.
        Invalidate();
        if (revision is not null)
        {
            try { Kind = ManualTemplateDataPreparer.ResolveKind(revision, output); }
            catch (ManualTemplateDataException ex) { _error = ex.Message; }
        }
        // Runs after Kind is set so that NeedsReference, and with it the reload flag, reflect the
        // new template.
        ResetOperations(); Notify();
    }
    public void Invalidate(bool prepareAutomatically = true)
    {
        _generation++; Prepared = null; _error = null;
        // Marks an automatic run as wanted only once automatic preparation has been enabled.
        _preparationPending = prepareAutomatically && _automaticPreparation;
        Notify();
    }
    internal void InvalidateAccess()
    {
        _searchGeneration++;
        Accounts.Clear();
        ResetOperations();
        // Automatic preparation is not requested here, so losing access does not queue a new run.
        Invalidate(prepareAutomatically: false);
    }
    public void EnableAutomaticPreparation()
    {
        if (_automaticPreparation) return;
        _automaticPreparation = true;
        // Requests a run only when nothing has been prepared yet.
        _preparationPending = Prepared is null;
        Notify();
    }
    private void TryPrepareAutomatically()
    {
        if (!_preparationPending || _preparationScheduled || _loading || !CanEdit
            || Kind is null || _selected is null || _revision is null
            || _end is null
            || (NeedsReference && _selectedOperation is null)) return;
        // The pending flag is cleared and the scheduled flag set before starting, so further
        // Notify calls during the delay do not start a second run.
        _preparationPending = false;
        _preparationScheduled = true;
        _ = PrepareAutomaticallyAsync(_generation);
    }
    private async Task PrepareAutomaticallyAsync(int version)
    {
        try
        {
            // Debounce: an edit during the delay bumps _generation and sets pending again; this
            // run then returns, and its finally block's Notify schedules a new one.
            await Task.Delay(150);
            if (version != _generation) return;
            // Editing was disabled during the delay, so the request is kept pending for a later
            // Notify.
            if (!CanEdit) { _preparationPending = true; return; }
            await PrepareAsync(default);
        }
        finally { _preparationScheduled = false; Notify(); }
    }
    public async Task LoadAccountsAsync(bool more, CancellationToken ct)
    {
        // Paging past the last page, or starting a second load while one runs, does nothing.
        if (!CanEdit || _searching || (more && !_hasMore)) return;
        var version = _searchGeneration;
        _searching = true; _error = null;
        // Clears the selection through the setter, so operations and any prepared result are
        // cleared too.
        if (!more) { _before = null; Accounts.Clear(); SelectedAccount = null; }
        Notify();
        try
        {
            // Reads pages of 50 using the last account id as the cursor; with exactly 50 accounts
            // left, one extra empty read sets _hasMore to false.
            var page = await _accounts.ReadPageAsync(new(50, _before, Search, true), ct);
            // A newer search or lost access discards this page; the finally block still clears the
            // busy flag.
            if (version != _searchGeneration || !CanEdit) return;
            // Skips accounts already listed, comparing by NotificationAccountId.
            foreach (var item in page)
                if (!Accounts.Any(x => x.NotificationAccountId == item.NotificationAccountId))
                    Accounts.Add(item);
            _before = page.LastOrDefault()?.NotificationAccountId;
            _hasMore = page.Count == 50;
        }
        catch (Exception)
        {
            // Only the current search reports a failure; errors from superseded searches are
            // dropped.
            if (version == _searchGeneration)
                _error = "تعذر تحميل الحسابات؛ تحقق من الاتصال بقاعدة البيانات.";
        }
        finally { _searching = false; Notify(); }
    }
    public async Task PrepareAsync(CancellationToken ct)
    {
        if (!CanEdit || _loading) return;
        // Clears the old result and bumps the generation before capturing it, so edits made while
        // awaiting discard this result.
        Invalidate(prepareAutomatically: false);
        var version = _generation; _loading = true; Notify();
        try
        {
            if (_selected is null || _template is null || _revision is null || _end is null)
                throw new ManualTemplateDataException("اختر الحساب والنسخة والتاريخ أولًا.");
            // The chosen operation must still be in the current list, since the list can be
            // replaced after selection.
            if (NeedsReference && (_selectedOperation is null || !Operations.Contains(_selectedOperation)))
                throw new ManualTemplateDataException("اختر عملية من القائمة أولًا.");
            // The start date is sent only for kinds that use it, and the transfer id only for
            // transfer kinds.
            var request = new ManualTemplateDataRequest(_selected.NotificationAccountId,
                NeedsStart && _start is { } start ? BusinessDate.FromDateTime(start) : null,
                BusinessDate.FromDateTime(_end.Value), DocumentReference, ReportKind,
                NeedsReference ? _selectedOperation?.TransferId : null);
            var result = await _preparer.PrepareAsync(request, _template, _revision, _output, ct);
            if (version == _generation) Prepared = result;
        }
        catch (ManualTemplateDataException ex) { if (version == _generation) _error = ex.Message; }
        catch (Exception) { if (version == _generation) _error = "تعذر قراءة بيانات القالب. تحقق من اتصال المصدر وتعريف القالب."; }
        finally { _loading = false; Notify(); }
    }
    internal void Notify()
    {
        // Raises every derived property because almost any state change can affect several of
        // them.
        foreach (var name in new[] { nameof(CanEdit), nameof(IsLoading), nameof(HasMoreAccounts), nameof(Prepared),
            nameof(Summary), nameof(Error), nameof(HasError), nameof(Kind), nameof(KindLabel),
            nameof(NeedsReference), nameof(NeedsStart), nameof(NeedsReportKind) }) Changed(name);
        SearchCommand.RaiseCanExecuteChanged(); MoreAccountsCommand.RaiseCanExecuteChanged(); PrepareCommand.RaiseCanExecuteChanged();
        NotifyOperations();
        // Runs last, so automatic preparation is checked after each state change, using the
        // already refreshed flags.
        TryPrepareAutomatically();
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public ObservableCollection<ManualTemplateOperation> Operations { get; } = [];
    public AsyncRelayCommand SearchOperationsCommand { get; }
    public AsyncRelayCommand MoreOperationsCommand { get; }
    public bool IsLoadingOperations => _operationsLoading;
    public bool HasMoreOperations => _moreOperations;
    public string OperationsStatus => _operationsLoading ? "جارٍ قراءة العمليات…"
        : Operations.Count == 0 ? "لا توجد عمليات معروضة؛ يمكنك البحث برقم السند أو الحوالة."
        : $"{Operations.Count} عملية — اختر العملية المطلوبة";
    public string OperationSearch
    {
        get => _operationSearch;
        set
        {
            // An unchanged value returns early so no reload is started; null is then stored as
            // empty text.
            if (!CanEdit || _operationSearch == value) return;
            _operationSearch = value ?? ""; ResetOperations(false);
            // An empty search reloads automatically; text is loaded only when
            // SearchOperationsCommand runs.
            _operationsNeedRefresh = string.IsNullOrWhiteSpace(_operationSearch);
            Invalidate();
            Changed();
        }
    }
    public ManualTemplateOperation? SelectedOperation
    {
        get => _selectedOperation;
        set
        {
            // Only null or an operation currently listed is accepted.
            if (!CanEdit || (value is not null && !Operations.Contains(value))) return;
            _selectedOperation = value; Invalidate(); Changed();
        }
    }
    private void ResetOperations(bool clearSearch = true)
    {
        // Bumping the counter makes an in-flight operation load drop its page and leave the
        // loading flag alone.
        _operationGeneration++; _operationsLoading = false; _moreOperations = false;
        _selectedOperation = null; Operations.Clear(); if (clearSearch) _operationSearch = "";
        // A reload is flagged only when the kind needs an operation and an account is selected.
        _operationsNeedRefresh = NeedsReference && _selected is not null;
        Changed(nameof(SelectedOperation)); Changed(nameof(OperationSearch));
    }
    public async Task LoadOperationsAsync(bool more, CancellationToken ct)
    {
        if (!CanEdit || _operationsLoading || !NeedsReference || _selected is null
            || _end is not { } end || (more && !_moreOperations)) return;
        // A follow-up page continues after the last listed operation, using its BusinessDate and
        // TransferId as the cursor.
        var last = more ? Operations.LastOrDefault() : null;
        var version = ++_operationGeneration; _operationsNeedRefresh = false;
        _operationsLoading = true; _error = null;
        // A fresh load drops the old selection and the prepared result, since both depended on the
        // previous list.
        if (!more) { _selectedOperation = null; Operations.Clear(); _moreOperations = false; Invalidate(); Changed(nameof(SelectedOperation)); }
        Notify();
        try
        {
            if (_operations is null) throw new ManualTemplateDataException("البحث عن العمليات غير متاح.");
            var page = await _operations.ReadOperationsAsync(new ManualTemplateOperationRequest(
                _selected.NotificationAccountId, Kind!.Value, end.Year,
                OperationSearch, last?.BusinessDate, last?.TransferId), ct);
            if (version != _operationGeneration) return;
            foreach (var item in page.Items)
                if (!Operations.Any(x => x.TransferId == item.TransferId)) Operations.Add(item);
            // An empty page ends paging even when the source reports more, so More cannot repeat
            // empty reads.
            _moreOperations = page.HasMore && page.Items.Count > 0;
        }
        catch (OperationCanceledException) { }
        catch (ManualTemplateDataException ex) { if (version == _operationGeneration) _error = ex.Message; }
        catch (Exception) { if (version == _operationGeneration) _error = "تعذر قراءة العمليات؛ تحقق من اتصال قاعدة المصدر."; }
        finally { if (version == _operationGeneration) { _operationsLoading = false; Notify(); } }
    }
    private void NotifyOperations()
    {
        Changed(nameof(IsLoadingOperations)); Changed(nameof(OperationsStatus)); Changed(nameof(HasMoreOperations));
        SearchOperationsCommand.RaiseCanExecuteChanged(); MoreOperationsCommand.RaiseCanExecuteChanged();
        if (_operationsNeedRefresh && CanEdit && NeedsReference && _selected is not null && _end is not null)
        {
            // Cleared before loading because LoadOperationsAsync calls Notify, which would
            // otherwise start this load again.
            _operationsNeedRefresh = false;
            _ = LoadOperationsAsync(false, default);
        }
    }
}

/// <summary>
/// Value is the text stored in ReportKind; Label is what the list shows.
/// </summary>
public sealed record ManualReportKindOption(string Value, string Label);
