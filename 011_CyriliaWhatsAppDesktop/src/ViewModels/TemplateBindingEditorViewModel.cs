using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Presentation.Templates;
using Cyrilia.WhatsApp.Provider.Abstractions;
using System.Windows;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

/// <summary>
/// Edits the delivery binding of one producer source: local generation or a published provider
/// template pinned to its revision. The saved binding is the baseline the draft is compared with.
/// </summary>
public sealed class TemplateBindingEditorViewModel : INotifyPropertyChanged
{
    private const int PageSize = 100;
    private readonly ITemplateDeliveryBindingStore _store;
    private readonly IProviderTemplateClient _templates;
    private readonly ITemplateProducerCatalog _catalog;
    private readonly TemplateProducerKind _kind;
    private readonly IOperationalAuthorizationPolicy _authorization;
    private readonly OperationalOperation _operation;
    private StoredTemplateDeliveryBinding? _loaded;
    private TemplateDeliveryBinding? _draft;
    private bool _templatesLoaded, _busy, _saving, _conflict;
    private long _openVersion;
    private string? _testResult;

    public TemplateBindingEditorViewModel(ITemplateDeliveryBindingStore store, IProviderTemplateClient templates, ITemplateProducerCatalog catalog,
        TemplateProducerKind kind, IOperationalAuthorizationPolicy authorization, OperationalOperation operation)
    {
        _store = store; _templates = templates; _catalog = catalog; _kind = kind; _authorization = authorization; _operation = operation;
        SaveCommand = new(() => SaveAsync(CancellationToken.None), () => CanEdit && SelectedSource is not null, _authorization, _operation);
        ResetContextCommand = new(ResetContextAsync, () => CanEditDefault, _authorization, _operation);
        RehydrateCommand = new(RehydrateAsync, () => _conflict && !IsBusy, _authorization, _operation);
        ReplacePublishedCommand = new(UseCurrentPublishedAsync, () => CanEdit && HasCurrentPublishedChoice, _authorization, _operation);
        TestCommand = new(TestAsync, () => !IsBusy && HasLoadedBinding);
    }

    public ObservableCollection<ProviderTemplateItem> AvailableTemplates { get; } = [];
    public AsyncRelayCommand SaveCommand { get; }
    /// <summary>Removes this producer's own binding, so it inherits the type default again.</summary>
    public AsyncRelayCommand ResetContextCommand { get; }
    /// <summary>After a save met a newer stored binding: reads that one's version and keeps the draft.</summary>
    public AsyncRelayCommand RehydrateCommand { get; }
    public AsyncRelayCommand ReplacePublishedCommand { get; }
    /// <summary>Checks the binding as dispatch would: the draft when it has changes, else the saved one through the resolver.</summary>
    public AsyncRelayCommand TestCommand { get; }
    public TemplateProducerOption? SelectedSource { get; set; }
    public bool HasLoadedBinding => _draft is not null;
    /// <summary>Null when the loaded binding is inherited from another producer (or none is stored).</summary>
    public string? RowVersion { get; private set; }
    public bool HasUnsavedChanges => _draft is not null && _draft != _loaded?.Binding;
    public bool IsBusy => _busy;
    public bool IsSaving => _saving;
    public bool CanEdit => !IsBusy && HasLoadedBinding && _authorization.Authorize(_operation).Allowed;
    public string? Error { get; private set; }
    public int SaveVersion { get; private set; }
    public DocumentDeliveryMethod? Method => _draft?.Method;

    /// <summary>Template delivery when checked, local generation otherwise.</summary>
    public bool Enabled
    {
        get => _draft?.Method == DocumentDeliveryMethod.BelritraTemplate;
        set
        {
            if (SelectedSource is not { } source || !CanEdit || value == Enabled) return;
            _draft = value ? TemplateDeliveryBinding.New(source.DocumentType) : TemplateDeliveryBinding.Local(source.DocumentType);
            Notify();
        }
    }

    public ProviderTemplateItem? Template
    {
        get => AvailableTemplates.FirstOrDefault(item => item.Id == _draft?.Template?.Id) ?? _draft?.Template;
        set { if (value is not null && CanEdit && value.Id != _draft?.Template?.Id) _ = PinAsync(value, CancellationToken.None); }
    }

    /// <summary>
    /// True when the binding shown is the type default: the source is the default itself, or it has
    /// no binding of its own and inherits the default. Checking it on an own binding resets it.
    /// </summary>
    public bool IsDefault
    {
        get => SelectedSource?.Key.Kind == TemplateProducerKind.TypeDefault || _loaded?.Producer.Kind == TemplateProducerKind.TypeDefault;
        set { if (value && !IsDefault && CanEditDefault) _ = ResetContextAsync(); else Notify(); }
    }

    /// <summary>An own binding of a producer other than the default; rule bindings are saved with their rule.</summary>
    public bool CanEditDefault => CanEdit && RowVersion is not null &&
        SelectedSource?.Key.Kind is not (null or TemplateProducerKind.TypeDefault or TemplateProducerKind.DailyEntryRule);

    public Visibility TechnicalVisibility => Show(HasLoadedBinding && !IsBusy);
    /// <summary>The pinned template is no longer among the active published templates.</summary>
    public Visibility TerminalTechnicalVisibility => Show(IsPinnedWithdrawn);
    /// <summary>The draft fails the binding's own validation (template layout, output or mapping).</summary>
    public Visibility UnsupportedBindingVisibility => Show(_draft is { } draft && !IsSupported(draft));
    public Visibility ConflictVisibility => Show(_conflict);
    public Visibility DefaultVisibility => Show(!_conflict);
    public Visibility ReplaceVisibility => Show(HasCurrentPublishedChoice);
    public string VersionLabel => _draft?.Revision is { } revision ? $"{TemplatesText.Revision} {revision.RevisionNumber}" : "";
    public string BindingStatus => _testResult ?? (_draft is not { } draft ? "" : string.Join(" — ", new[]
    {
        draft.IsUnconfigured ? TemplatesText.Unconfigured : draft.Method == DocumentDeliveryMethod.LocalGeneration ? TemplatesText.Local : TemplatesText.Belritra,
        draft.Template?.DisplayName, draft.Output?.ToString(), IsPinnedWithdrawn ? "لم يعد القالب منشورًا." : null,
    }.Where(part => !string.IsNullOrEmpty(part))));
    /// <summary>What the publication button does: the pinned revision is replaced by the latest publication.</summary>
    public string? ConfirmationSummary => HasCurrentPublishedChoice
        ? $"{_draft!.Template!.DisplayName}: {TemplatesText.Revision} {_draft.Revision?.RevisionNumber} ← {TemplatesText.LatestPublication}" : null;
    private bool IsPinnedWithdrawn => _templatesLoaded && _draft?.Template is { } pinned && AvailableTemplates.All(item => item.Id != pinned.Id);

    /// <summary>True when the pinned template has a newer publication than the pinned revision.</summary>
    public bool HasCurrentPublishedChoice => _draft?.Template is { } pinned &&
        AvailableTemplates.FirstOrDefault(item => item.Id == pinned.Id) is { PublishedRevisionId: { } current } && current != _draft.Revision?.Id;

    public Task UseCurrentPublishedAsync() =>
        HasCurrentPublishedChoice && AvailableTemplates.First(item => item.Id == _draft!.Template!.Id) is var item ? PinAsync(item, CancellationToken.None) : Task.CompletedTask;

    /// <summary>Reads every page of the provider's templates and keeps the active, published ones.</summary>
    public async Task EnsureOverviewLoadedAsync(CancellationToken cancellationToken)
    {
        if (_templatesLoaded) return;
        var items = new List<ProviderTemplateItem>();
        while (true)
        {
            var page = await _templates.ListAsync(items.Count, PageSize, cancellationToken).ConfigureAwait(true);
            items.AddRange(page.Items);
            if (page.Items.Count == 0 || items.Count >= page.TotalCount) break;
        }
        AvailableTemplates.Clear();
        foreach (var item in items.Where(item => item.IsActive && item.PublishedRevisionId.HasValue)) AvailableTemplates.Add(item);
        _templatesLoaded = true;
        Notify();
    }

    /// <summary>
    /// Reads the effective binding of the source; a default from another producer counts as
    /// inherited, so it carries no row version.
    /// </summary>
    public async Task OpenEditorAsync(TemplateProducerOption source)
    {
        var version = ++_openVersion;
        SelectedSource = source; _draft = null; _loaded = null; RowVersion = null; Error = null; _conflict = false; _testResult = null;
        SetBusy(true);
        try
        {
            await EnsureOverviewLoadedAsync(CancellationToken.None);
            var stored = await ReadEffectiveBindingAsync(source);
            if (version != _openVersion) return;
            _draft = Load(source, stored);
        }
        catch (Exception exception)
        {
            if (version == _openVersion) Error = exception.Message;
            throw;
        }
        finally { if (version == _openVersion) SetBusy(false); }
    }

    public async Task<StoredTemplateDeliveryBinding?> ReadEffectiveBindingAsync(TemplateProducerOption source) =>
        await _store.ReadAsync(source.Key, source.DocumentType, true, CancellationToken.None).ConfigureAwait(true);

    /// <summary>The catalog entries of one producer, one per document type it produces.</summary>
    public async Task<IReadOnlyList<TemplateProducerOption>> ReadProducerSourcesAsync(TemplateProducerKey key) =>
        (await SearchAllAsync(key.Kind).ConfigureAwait(true)).Where(option => option.Key == key).ToArray();

    public Task<IReadOnlyList<TemplateProducerOption>> FindProducerSourcesAsync(TemplateProducerKey key) => ReadProducerSourcesAsync(key);

    public async Task<IReadOnlyList<TemplateProducerOption>> FindGroupSourcesAsync(long groupId) =>
        (await SearchAllAsync(_kind).ConfigureAwait(true)).Where(option => option.WhatsAppGroupId == groupId).ToArray();

    public void RevertDraft()
    {
        if (SelectedSource is { } source && _draft is not null) _draft = _loaded?.Binding ?? TemplateDeliveryBinding.New(source.DocumentType);
        Error = null; _testResult = null;
        Notify();
    }

    private async Task<List<TemplateProducerOption>> SearchAllAsync(TemplateProducerKind kind)
    {
        var all = new List<TemplateProducerOption>();
        while (true)
        {
            var page = await _catalog.SearchAsync(kind, null, all.Count, PageSize, CancellationToken.None).ConfigureAwait(true);
            all.AddRange(page);
            if (page.Count < PageSize) return all;
        }
    }

    /// <summary>
    /// Pins the template's current publication, keeping the bound output while the revision enables
    /// it (see TemplateDeliveryBinding.OutputFor).
    /// </summary>
    private async Task PinAsync(ProviderTemplateItem item, CancellationToken cancellationToken)
    {
        if (SelectedSource is not { } source || item.PublishedRevisionId is not { } revisionId) return;
        SetBusy(true); Error = null; _testResult = null;
        try
        {
            var revision = await _templates.GetRevisionAsync(item.Id, revisionId, cancellationToken).ConfigureAwait(true);
            _draft = new TemplateDeliveryBinding(source.DocumentType, DocumentDeliveryMethod.BelritraTemplate, item, revision,
                TemplateDeliveryBinding.OutputFor(source.DocumentType, item, revision, _draft?.Output), TemplateDeliveryBinding.MappingFor(source.DocumentType));
        }
        catch (Exception exception) { Error = exception.Message; }
        finally { SetBusy(false); }
    }

    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        if (SelectedSource is not { } source || _draft is not { } draft) return;
        _saving = true; SetBusy(true); Error = null; _testResult = null;
        try
        {
            draft.Validate(allowUnconfigured: true);
            var saved = await _store.SaveAsync(source.Key, draft, RowVersion!, cancellationToken).ConfigureAwait(true);
            _loaded = saved; RowVersion = saved.RowVersion; _draft = saved.Binding;
            SaveVersion++;
        }
        // A newer stored binding shows the conflict panel (Refresh or Rehydrate) instead of an error.
        catch (TemplateBindingConcurrencyException) { _conflict = true; }
        catch (Exception exception) { Error = exception.Message; }
        finally { _saving = false; SetBusy(false); }
    }

    private async Task ResetContextAsync()
    {
        if (SelectedSource is not { } source || RowVersion is not { } version) return;
        SetBusy(true); Error = null; _testResult = null;
        try
        {
            await _store.ResetAsync(source.Key, source.DocumentType, version, CancellationToken.None).ConfigureAwait(true);
            _draft = Load(source, await ReadEffectiveBindingAsync(source));
            SaveVersion++;
        }
        catch (TemplateBindingConcurrencyException) { _conflict = true; }
        catch (Exception exception) { Error = exception.Message; }
        finally { SetBusy(false); }
    }

    private async Task RehydrateAsync()
    {
        if (SelectedSource is not { } source || _draft is not { } draft) return;
        SetBusy(true); Error = null;
        try
        {
            Load(source, await ReadEffectiveBindingAsync(source));
            _draft = draft; _conflict = false;
        }
        catch (Exception exception) { Error = exception.Message; }
        finally { SetBusy(false); }
    }

    private async Task TestAsync()
    {
        if (SelectedSource is not { } source || _draft is not { } draft) return;
        SetBusy(true); Error = null; _testResult = null;
        try
        {
            if (!HasUnsavedChanges) await new TemplateDeliveryBindingResolver(_store).ResolveAsync(source.Key, source.DocumentType, CancellationToken.None).ConfigureAwait(true);
            else if (draft.IsUnconfigured) throw new TemplateBindingNotReadyException();
            else draft.Validate();
            _testResult = HasUnsavedChanges ? "المسودة صالحة للإرسال بعد حفظها." : "الربط المحفوظ جاهز للإرسال.";
        }
        catch (Exception exception) { Error = exception.Message; }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Takes a read binding as the saved baseline; a default from another producer counts as
    /// inherited, so it carries no row version. Returns the binding to edit.
    /// </summary>
    private TemplateDeliveryBinding Load(TemplateProducerOption source, StoredTemplateDeliveryBinding? stored)
    {
        _loaded = stored;
        RowVersion = stored?.Producer == source.Key ? stored.RowVersion : null;
        return stored?.Binding ?? TemplateDeliveryBinding.New(source.DocumentType);
    }

    private static bool IsSupported(TemplateDeliveryBinding binding)
    {
        try { binding.Validate(allowUnconfigured: true); return true; }
        catch (Exception exception) when (exception is ArgumentException or System.Text.Json.JsonException) { return false; }
    }

    private static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    private void SetBusy(bool busy) { _busy = busy; Notify(); }
    private void Notify()
    {
        // A null property name refreshes every binding, since the draft feeds most properties.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        SaveCommand?.RaiseCanExecuteChanged();
        ResetContextCommand?.RaiseCanExecuteChanged();
        RehydrateCommand?.RaiseCanExecuteChanged();
        ReplacePublishedCommand?.RaiseCanExecuteChanged();
        TestCommand?.RaiseCanExecuteChanged();
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
