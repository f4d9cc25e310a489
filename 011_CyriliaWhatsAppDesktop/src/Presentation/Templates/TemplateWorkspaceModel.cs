/*
 * Presentation model for a templates workspace that loads three lists: type defaults, templates
 * published at the provider, and saved customizations, plus the metadata of one published
 * revision. Every load checks CanView, captures _lifetime and increments its own version counter.
 * After each await it drops the result unless both still match, so a stale or overlapping response
 * never overwrites newer state. Attach must run first, because it sets the attached flag and
 * subscribes to authorization changes; each change, and Dispose, bumps the lifetime and clears
 * every list, flag and error. Listeners get a single PropertyChanged with a null name for any
 * change.
 */
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using Cyrilia.WhatsApp.Provider.Abstractions;
using Cyrilia.WhatsApp.Provider.Belritra;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Templates;

public sealed class TemplateWorkspaceModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Offset of the next provider page. It advances by every item received, including inactive
    /// ones that are filtered out of Published.
    /// </summary>
    private int _publishedSkip;
    private readonly ITemplateProducerCatalog _catalog;
    private readonly ITemplateBindingSummaryReader _bindings;
    private readonly IProviderTemplateClient _provider;
    private readonly IOperationalAuthorizationPolicy _authorization;
    /// <summary>
    /// Incremented on every reset, so a load that captured an older value discards its result.
    /// </summary>
    private int _lifetime;
    /// <summary>
    /// Each load increments its own counter, so only the newest call of that kind may publish
    /// results, set an error or clear its loading flag. A fresh published load also bumps
    /// _revisionVersion to cancel a pending detail read.
    /// </summary>
    private int _defaultsVersion, _publishedVersion, _customVersion, _revisionVersion;
    private bool _attached;

    public ObservableCollection<TemplateCatalogRow> Defaults { get; } = new();
    public ObservableCollection<ProviderTemplateItem> Published { get; } = new();
    public ObservableCollection<TemplateCatalogRow> Customizations { get; } = new();
    /// <summary>
    /// Next skip per kind for customization paging. It is committed only after a load completes.
    /// </summary>
    private readonly Dictionary<TemplateProducerKind, int> _customSkips = new();
    /// <summary>
    /// Kinds whose last page came back full (20 options); a "more" request queries only these.
    /// </summary>
    private readonly HashSet<TemplateProducerKind> _customMore = new();
    /// <summary>
    /// Kinds searchable as customizations. TypeDefault is absent because those rows belong to
    /// Defaults.
    /// </summary>
    private static readonly TemplateProducerKind[] ScopeKinds = new[] { TemplateProducerKind.AccountOperation, TemplateProducerKind.GroupRule, TemplateProducerKind.ScheduledJob, TemplateProducerKind.AutoReplyCommand, TemplateProducerKind.DailyEntryRule };
    /// <summary>
    /// Filters of the last completed customization load. A "more" request is ignored unless its
    /// kind and search match them.
    /// </summary>
    private TemplateProducerKind? _appliedKind;
    private string? _appliedSearch;

    public TemplateWorkspaceModel(
        ITemplateProducerCatalog catalog,
        ITemplateBindingSummaryReader bindings,
        IProviderTemplateClient provider,
        IOperationalAuthorizationPolicy authorization)
    {
        _catalog = catalog;
        _bindings = bindings;
        _provider = provider;
        _authorization = authorization;
    }

    public Func<TemplateProducerKind, TemplateBindingEditorViewModel>? EditorFactory { get; set; }
    public Func<DailyEntryRulesViewModel>? DailyRulesFactory { get; set; }

    /// <summary>
    /// A group rule source also needs a positive NotificationAccountId and link id. A null account
    /// id makes the comparison false, so such a source is rejected.
    /// </summary>
    public bool CanEditSource(TemplateProducerOption source)
    {
        if (source.Key.Kind == TemplateProducerKind.GroupRule &&
            (!(source.NotificationAccountId > 0) || source.AccountGroupLinkId <= 0))
            return false;
        OperationalOperation operation = source.Key.Kind switch
        {
            TemplateProducerKind.TypeDefault or TemplateProducerKind.AccountOperation or TemplateProducerKind.GroupRule or TemplateProducerKind.DailyEntryRule => OperationalOperation.ManageTemplates,
            TemplateProducerKind.ScheduledJob => OperationalOperation.ManageScheduler,
            TemplateProducerKind.AutoReplyCommand => OperationalOperation.ManageAutoReply,
            _ => throw new ArgumentOutOfRangeException(nameof(source))
        };
        // Editing also requires CanView, so it needs attachment and the template management
        // permission as well.
        return CanView && _authorization.Authorize(operation).Allowed;
    }

    /// <summary>
    /// Rereads the saved binding of one source and updates each matching row in Defaults and
    /// Customizations in place, without adding or removing rows. It uses no version counter or
    /// loading flag, only the lifetime check. Failures go to DefaultsError for TypeDefault sources
    /// and to CustomizationsError otherwise.
    /// </summary>
    public async Task RefreshSavedRowAsync(TemplateProducerOption source, CancellationToken cancellationToken = default)
    {
        if (!CanView) return;
        int lifetime = _lifetime;
        try
        {
            IReadOnlyList<StoredTemplateDeliveryBinding> bindings = await _bindings.ReadSavedBindingsAsync(new[] { source }, cancellationToken);
            if (!Current(lifetime)) return;
            // SingleOrDefault throws if two bindings match the same key and document type; that
            // lands in the catch below and is reported as a read error.
            StoredTemplateDeliveryBinding? saved = bindings.SingleOrDefault(item => item.Producer == source.Key && item.Binding.DocumentType == source.DocumentType);
            foreach (TemplateCatalogRow row in Defaults.Concat(Customizations).Where(row => row.Source.Key == source.Key && row.Source.DocumentType == source.DocumentType))
                row.Update(source, saved);
        }
        catch (Exception exception)
        {
            if (Current(lifetime))
            {
                if (source.Key.Kind == TemplateProducerKind.TypeDefault) DefaultsError = ReadError(exception);
                else CustomizationsError = ReadError(exception);
                Notify();
            }
        }
    }

    /// <summary>
    /// Viewing any part of the workspace depends on the template management permission.
    /// </summary>
    public bool CanView => _attached && _authorization.Authorize(OperationalOperation.ManageTemplates).Allowed;
    public bool IsAttached => _attached;
    public bool IsDefaultsLoading { get; private set; }
    public bool IsPublishedLoading { get; private set; }
    public bool IsCustomizationsLoading { get; private set; }
    public bool IsRevisionLoading { get; private set; }
    public bool DefaultsLoaded { get; private set; }
    public bool PublishedLoaded { get; private set; }
    public bool CustomizationsLoaded { get; private set; }
    public bool HasMorePublished { get; private set; }
    public bool HasMoreCustomizations { get; private set; }
    public string? DefaultsError { get; private set; }
    public string? PublishedError { get; private set; }
    public string? CustomizationsError { get; private set; }
    public string? RevisionError { get; private set; }
    public PublishedTemplateInfo? PublishedDetails { get; private set; }
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Repeated calls do nothing. Until this runs, CanView is false and every load returns at once.
    /// </summary>
    public void Attach()
    {
        if (_attached) return;
        _attached = true;
        _authorization.Changed += AuthorizationChanged;
        Notify();
    }
    /// <summary>
    /// Loads only if no load has succeeded since the last reset, so after a permission change the
    /// defaults are read again.
    /// </summary>
    public Task EnsureDefaultsAsync(CancellationToken cancellationToken = default) => DefaultsLoaded ? Task.CompletedTask : LoadDefaultsAsync(cancellationToken);
    /// <summary>
    /// Also rechecks CanView, so a result that arrives after permission is lost is dropped even
    /// when no Changed event was raised.
    /// </summary>
    private bool Current(int lifetime) => CanView && lifetime == _lifetime;
    /// <summary>
    /// Loading flags are cleared here because in-flight loads no longer pass Current and will not
    /// clear them in their finally blocks. The stored skips and filters remain, but with the
    /// HasMore flags false every "more" call is refused until a fresh load runs.
    /// </summary>
    private void AuthorizationChanged(object? sender, EventArgs args)
    {
        _lifetime++;
        Defaults.Clear(); Published.Clear(); Customizations.Clear();
        DefaultsLoaded = PublishedLoaded = CustomizationsLoaded = HasMoreCustomizations = HasMorePublished = false;
        IsDefaultsLoading = IsPublishedLoading = IsCustomizationsLoading = IsRevisionLoading = false;
        DefaultsError = PublishedError = CustomizationsError = RevisionError = null; PublishedDetails = null;
        Notify();
    }
    /// <summary>
    /// Any other exception, including the scope and publication checks thrown by the loads below,
    /// becomes the generic read failure text.
    /// </summary>
    private static string ReadError(Exception exception) => exception switch
    {
        ProviderAuthenticationRequiredException => TemplatesText.AuthenticationRequired,
        ProviderTemplateException { HttpStatusCode: 401 } => TemplatesText.AuthenticationRequired,
        ProviderTemplateException { HttpStatusCode: 403 } => TemplatesText.ProviderDenied,
        _ => TemplatesText.ReadFailed
    };
    /// <summary>
    /// A null property name tells bindings that every property may have changed.
    /// </summary>
    private void Notify() => PropertyChanged?.Invoke(this, new(null));
    public void Dispose()
    {
        if (!_attached) return;
        _attached = false;
        _authorization.Changed -= AuthorizationChanged;
        // Resetting after unsubscribing bumps the lifetime, so loads still awaiting are discarded.
        AuthorizationChanged(this, EventArgs.Empty);
    }
    public async Task LoadCustomizationsAsync(TemplateProducerKind? kind, string search, bool more = false, CancellationToken cancellationToken = default)
    {
        // A null search counts as empty; a search over 200 characters or a kind outside ScopeKinds
        // is ignored with no error.
        search = search?.Trim() ?? string.Empty;
        if (!CanView || IsCustomizationsLoading) return;
        if (kind.HasValue && !ScopeKinds.Contains(kind.Value)) return;
        if (search.Length > 200) return;
        if (more && (!HasMoreCustomizations || kind != _appliedKind || search != _appliedSearch)) return;
        int lifetime = _lifetime;
        int version = ++_customVersion;
        IsCustomizationsLoading = true; CustomizationsError = null; Notify();
        try
        {
            List<TemplateProducerOption> all = new();
            // A "more" request starts from a copy of the committed skips, so a failed load leaves
            // the saved paging state unchanged.
            Dictionary<TemplateProducerKind, int> skips = more
                ? new Dictionary<TemplateProducerKind, int>(_customSkips)
                : new Dictionary<TemplateProducerKind, int>();
            HashSet<TemplateProducerKind> more2 = new();
            // Queries each kind in scope in turn, 20 options at a time. Example: the first load
            // with no kind asks all five kinds at skip 0; AccountOperation returns 20 (skip 20,
            // marked as having more) and GroupRule returns 7 (skip 7, done). The next "more" asks
            // only AccountOperation, at skip 20.
            foreach (TemplateProducerKind currentKind in ScopeKinds.Where(value => !kind.HasValue || value == kind.Value))
            {
                if (more && !_customMore.Contains(currentKind)) continue;
                int skip = skips.TryGetValue(currentKind, out int value) ? value : 0;
                IReadOnlyList<TemplateProducerOption> options = await _catalog.SearchAsync(currentKind, search, skip, 20, cancellationToken);
                if (!Current(lifetime) || version != _customVersion) return;
                // A page larger than requested or holding another kind aborts the whole load
                // through the catch, and nothing is committed.
                if (options.Count > 20 || options.Any(source => source.Key.Kind != currentKind))
                    throw new InvalidOperationException("Customization catalog scope changed.");
                all.AddRange(options);
                skips[currentKind] = skip + options.Count;
                if (options.Count == 20) more2.Add(currentKind);
            }
            IReadOnlyList<StoredTemplateDeliveryBinding> bindings = await _bindings.ReadSavedBindingsAsync(all, cancellationToken);
            if (!Current(lifetime) || version != _customVersion) return;
            TemplateCatalogRow[] rows = all.Select(source => new TemplateCatalogRow(source,
                bindings.SingleOrDefault(item => item.Producer == source.Key && item.Binding.DocumentType == source.DocumentType))).Where(row => row.Saved != null).ToArray();
            if (!more) Customizations.Clear();
            // Skips rows whose key and document type are already listed, so pages that overlap do
            // not duplicate entries.
            foreach (TemplateCatalogRow row in rows)
                if (Customizations.All(existing => existing.Source.Key != row.Source.Key || existing.Source.DocumentType != row.Source.DocumentType))
                    Customizations.Add(row);
            // Paging state and applied filters are committed only after the rows are in place.
            _customSkips.Clear();
            foreach (KeyValuePair<TemplateProducerKind, int> item in skips) _customSkips.Add(item.Key, item.Value);
            _customMore.Clear(); _customMore.UnionWith(more2);
            HasMoreCustomizations = more2.Count > 0;
            CustomizationsLoaded = true; _appliedKind = kind; _appliedSearch = search;
        }
        catch (Exception exception)
        {
            if (Current(lifetime) && version == _customVersion) CustomizationsError = ReadError(exception);
        }
        finally
        {
            // A reset or a newer call owns the loading flag, so this call clears it only if it is
            // still current.
            if (Current(lifetime) && version == _customVersion) { IsCustomizationsLoading = false; Notify(); }
        }
    }

    public async Task LoadDefaultsAsync(CancellationToken cancellationToken = default)
    {
        if (!CanView || IsDefaultsLoading) return;
        int lifetime = _lifetime, version = ++_defaultsVersion;
        IsDefaultsLoading = true; DefaultsError = null; Notify();
        try
        {
            // One row for each ManualTemplateDocumentKind value, all under TypeDefault id 0.
            // Unlike customizations, rows without a saved binding are kept.
            TemplateProducerOption[] sources = System.Enum.GetValues(typeof(ManualTemplateDocumentKind)).Cast<ManualTemplateDocumentKind>()
                .Select(type => new TemplateProducerOption(new TemplateProducerKey(TemplateProducerKind.TypeDefault, 0), type, ManualTemplateDataPreparer.Label(type))).ToArray();
            IReadOnlyList<StoredTemplateDeliveryBinding> saved = await _bindings.ReadSavedBindingsAsync(sources, cancellationToken);
            // Nothing is replaced until the read succeeds, so an error keeps the previous rows
            // visible.
            if (!Current(lifetime) || version != _defaultsVersion) return;
            TemplateCatalogRow[] rows = sources.Select(source => new TemplateCatalogRow(source,
                saved.SingleOrDefault(item => item.Producer == source.Key && item.Binding.DocumentType == source.DocumentType))).ToArray();
            Defaults.Clear();
            foreach (TemplateCatalogRow row in rows) Defaults.Add(row);
            DefaultsLoaded = true;
        }
        catch (Exception exception) { if (Current(lifetime) && version == _defaultsVersion) DefaultsError = ReadError(exception); }
        finally { if (Current(lifetime) && version == _defaultsVersion) { IsDefaultsLoading = false; Notify(); } }
    }
    /// <summary>
    /// Reads 50 items per page and lists only active items that have a published revision. Example:
    /// skip 0, 50 items with 45 active, TotalCount 120: 45 rows are added, _publishedSkip becomes
    /// 50 and HasMorePublished is true. An empty page stops paging even when TotalCount is larger.
    /// </summary>
    public async Task LoadPublishedAsync(bool more, CancellationToken cancellationToken = default)
    {
        if (!CanView || IsPublishedLoading || (more && !HasMorePublished)) return;
        int lifetime = _lifetime, version = ++_publishedVersion;
        IsPublishedLoading = true; PublishedError = null; Notify();
        try
        {
            int skip = more ? _publishedSkip : 0;
            ProviderTemplatePage page = await _provider.ListAsync(skip, 50, cancellationToken);
            if (!Current(lifetime) || version != _publishedVersion) return;
            // A first page clears the selected details and invalidates a pending revision read,
            // since its item may no longer be listed.
            if (!more) { Published.Clear(); PublishedDetails = null; _revisionVersion++; IsRevisionLoading = false; RevisionError = null; }
            foreach (ProviderTemplateItem item in page.Items.Where(item => item.IsActive && item.PublishedRevisionId.HasValue))
                if (Published.All(existing => existing.Id != item.Id)) Published.Add(item);
            _publishedSkip = skip + page.Items.Count;
            HasMorePublished = page.Items.Count > 0 && _publishedSkip < page.TotalCount;
            PublishedLoaded = true;
        }
        catch (Exception exception) { if (Current(lifetime) && version == _publishedVersion) PublishedError = ReadError(exception); }
        finally { if (Current(lifetime) && version == _publishedVersion) { IsPublishedLoading = false; Notify(); } }
    }
    public async Task ReadPublishedDetailsAsync(ProviderTemplateItem item, CancellationToken cancellationToken = default)
    {
        // Only items in the current Published list that have a published revision can be
        // described.
        if (!CanView || !Published.Contains(item) || !item.PublishedRevisionId.HasValue) return;
        Guid revisionId = item.PublishedRevisionId.Value;
        int lifetime = _lifetime, version = ++_revisionVersion;
        // The previous details are cleared before the request, so the panel never shows one item's
        // data while another loads.
        PublishedDetails = null; RevisionError = null; IsRevisionLoading = true; Notify();
        try
        {
            ProviderTemplateRevision revision = await _provider.GetRevisionAsync(item.Id, revisionId, cancellationToken);
            // The result is also dropped if the item left the list, for example after a fresh
            // first page.
            if (!Current(lifetime) || version != _revisionVersion || !Published.Contains(item)) return;
            // The returned revision must be the one requested and still published; otherwise the
            // read is reported as failed.
            if (revision.Id != revisionId || !revision.IsPublished) throw new InvalidOperationException("Publication changed while reading metadata.");
            PublishedDetails = Describe(item, revision);
        }
        catch (Exception exception) { if (Current(lifetime) && version == _revisionVersion) RevisionError = ReadError(exception); }
        finally { if (Current(lifetime) && version == _revisionVersion) { IsRevisionLoading = false; Notify(); } }
    }
    /// <summary>
    /// Builds the detail view from a revision. It tries every output type and skips those
    /// ManualTemplateDataPreparer cannot resolve. Document labels go into a set, so two outputs
    /// that resolve to the same kind yield one label, and outputs can outnumber labels.
    /// </summary>
    private static PublishedTemplateInfo Describe(ProviderTemplateItem item, ProviderTemplateRevision revision)
    {
        List<string> outputs = new();
        HashSet<string> labels = new();
        foreach (ProviderTemplateOutputType output in System.Enum.GetValues(typeof(ProviderTemplateOutputType)))
            try { labels.Add(ManualTemplateDataPreparer.Label(ManualTemplateDataPreparer.ResolveKind(revision, output))); outputs.Add(output.ToString()); }
            catch (ManualTemplateDataException) { }
        List<TemplateInputInfo> inputs = new();
        using JsonDocument schema = JsonDocument.Parse(revision.VariablesSchemaJson);
        // Required names are taken only from a "required" array of strings; any other shape means
        // no input is marked required.
        string[] required = schema.RootElement.TryGetProperty("required", out JsonElement requiredElement) && requiredElement.ValueKind == JsonValueKind.Array
            ? requiredElement.EnumerateArray().Where(value => value.ValueKind == JsonValueKind.String).Select(value => value.GetString()!).ToArray() : Array.Empty<string>();
        if (schema.RootElement.TryGetProperty("properties", out JsonElement properties) && properties.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty property in properties.EnumerateObject())
            {
                // Shows "—" when a property is not an object or has no string "type", so each
                // property still gets a row.
                string type = property.Value.ValueKind == JsonValueKind.Object && property.Value.TryGetProperty("type", out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "—";
                inputs.Add(new(property.Name, type, required.Contains(property.Name)));
            }
        return new(item, revision, outputs, labels.ToArray(), inputs);
    }
}
