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
using Cyrilia.WhatsApp.Provider.Abstractions;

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
    private bool _templatesLoaded, _busy, _saving;
    private long _openVersion;

    public TemplateBindingEditorViewModel(ITemplateDeliveryBindingStore store, IProviderTemplateClient templates, ITemplateProducerCatalog catalog,
        TemplateProducerKind kind, IOperationalAuthorizationPolicy authorization, OperationalOperation operation)
    {
        _store = store; _templates = templates; _catalog = catalog; _kind = kind; _authorization = authorization; _operation = operation;
        SaveCommand = new(() => SaveAsync(CancellationToken.None), () => CanEdit && SelectedSource is not null, _authorization, _operation);
    }

    public ObservableCollection<ProviderTemplateItem> AvailableTemplates { get; } = [];
    public AsyncRelayCommand SaveCommand { get; }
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

    /// <summary>True when the pinned template has a newer publication than the pinned revision.</summary>
    public bool HasCurrentPublishedChoice => _draft?.Template is { } pinned &&
        AvailableTemplates.FirstOrDefault(item => item.Id == pinned.Id) is { PublishedRevisionId: { } current } && current != _draft.Revision?.Id;

    public Task UseCurrentPublishedAsync() =>
        HasCurrentPublishedChoice && AvailableTemplates.First(item => item.Id == _draft!.Template!.Id) is var item ? PinAsync(item, CancellationToken.None) : Task.CompletedTask;

    public async Task EnsureOverviewLoadedAsync(CancellationToken cancellationToken)
    {
        if (_templatesLoaded) return;
        var page = await _templates.ListAsync(0, PageSize, cancellationToken).ConfigureAwait(true);
        AvailableTemplates.Clear();
        foreach (var item in page.Items.Where(item => item.IsActive && item.PublishedRevisionId.HasValue)) AvailableTemplates.Add(item);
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
        SelectedSource = source; _draft = null; _loaded = null; RowVersion = null; Error = null;
        SetBusy(true);
        try
        {
            await EnsureOverviewLoadedAsync(CancellationToken.None);
            var stored = await ReadEffectiveBindingAsync(source);
            if (version != _openVersion) return;
            _loaded = stored;
            RowVersion = stored?.Producer == source.Key ? stored.RowVersion : null;
            _draft = stored?.Binding ?? TemplateDeliveryBinding.New(source.DocumentType);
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
        Error = null;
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

    /// <summary>Pins the template's current publication; the output is the PDF document.</summary>
    private async Task PinAsync(ProviderTemplateItem item, CancellationToken cancellationToken)
    {
        if (SelectedSource is not { } source || item.PublishedRevisionId is not { } revisionId) return;
        SetBusy(true); Error = null;
        try
        {
            var revision = await _templates.GetRevisionAsync(item.Id, revisionId, cancellationToken).ConfigureAwait(true);
            _draft = new TemplateDeliveryBinding(source.DocumentType, DocumentDeliveryMethod.BelritraTemplate, item, revision,
                ProviderTemplateOutputType.Pdf, TemplateDeliveryBinding.MappingFor(source.DocumentType));
        }
        catch (Exception exception) { Error = exception.Message; }
        finally { SetBusy(false); }
    }

    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        if (SelectedSource is not { } source || _draft is not { } draft) return;
        _saving = true; SetBusy(true); Error = null;
        try
        {
            draft.Validate(allowUnconfigured: true);
            var saved = await _store.SaveAsync(source.Key, draft, RowVersion!, cancellationToken).ConfigureAwait(true);
            _loaded = saved; RowVersion = saved.RowVersion; _draft = saved.Binding;
            SaveVersion++;
        }
        catch (Exception exception) { Error = exception.Message; }
        finally { _saving = false; SetBusy(false); }
    }

    private void SetBusy(bool busy) { _busy = busy; Notify(); }
    private void Notify()
    {
        // A null property name refreshes every binding, since the draft feeds most properties.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        SaveCommand?.RaiseCanExecuteChanged();
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
