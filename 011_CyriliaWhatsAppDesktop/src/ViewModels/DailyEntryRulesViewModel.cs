/*
 * Backs a screen that edits the per-account or per-group-link rules deciding how daily-entry
 * notices are delivered, using a rule store, a workspace that lists source operations and builds
 * previews, a template client and an authorization policy. OpenAsync loads the owned rules and
 * workspace operations into observable collections. The selection setters and Edit/NewRule fill
 * private form fields, and SaveAsync turns those fields into a rule and then reloads through
 * OpenAsync. A generation counter lets any reload or Close make earlier async results be dropped.
 * Busy and saving flags feed CanEdit, which every setter and command checks, and Notify refreshes
 * all bindings and command states after each change.
 */
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Provider.Abstractions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class DailyEntryRulesViewModel : INotifyPropertyChanged {
    private readonly IDailyEntryDocumentRuleStore _store;
    private readonly IDailyEntryRulesWorkspace _workspace;
    private readonly IProviderTemplateClient _client;
    private readonly IOperationalAuthorizationPolicy _auth;
    /// <summary>
    /// _generation is bumped by OpenAsync and Close; async methods copy it and drop their results
    /// if it has changed. _templateSkip is the paging offset into the template list on the server.
    /// </summary>
    private int _generation, _templateSkip;
    /// <summary>
    /// _busy marks a load, preview or template fetch; _saving marks a save or re-evaluation, which
    /// also blocks OpenAsync and Close.
    /// </summary>
    private bool _busy, _saving, _open, _loaded;
    private DailyEntryRulesContext? _context;
    /// <summary>
    /// The rule being edited; null means the form describes a new rule that SaveAsync will create.
    /// </summary>
    private DailyEntryDocumentRule? _editing;
    private DailyEntryOperationChoice? _operation;
    private ProviderTemplateItem? _template;
    private ProviderTemplateRevision? _revision;
    private DailyEntryDocumentChoice? _document;
    private DailyEntryDirection _direction;
    private DailyEntryRuleMethod _method;
    private bool _enabled;
    private ProviderTemplateOutputType _output;
    private DailyEntryRuleRow? _row;

    public string Title => _context?.DisplayName ?? "تخصيص إرسال اليومية";
    /// <summary>
    /// Exposed only while open, so views see null after Close even though _context is kept for
    /// Title.
    /// </summary>
    public DailyEntryRulesContext? Context => _open ? _context : null;
    public bool IsBusy => _busy || _saving;
    public bool IsLoaded => _open && _loaded;
    public bool IsSaving => _saving;
    /// <summary>
    /// Every form setter and most commands check this, so changes made while loading or saving are
    /// silently ignored rather than queued.
    /// </summary>
    public bool CanEdit => _open && _loaded && !_busy && !_saving;
    public string? Error { get; private set; }
    public string? Status { get; private set; }
    public string? Coverage { get; private set; }
    public string? LastReview { get; private set; }
    public string? PreviewText { get; private set; }
    public bool CanReevaluate { get; private set; }
    public bool HasMoreTemplates { get; private set; }
    public ObservableCollection<DailyEntryRuleRow> Rules { get; } = new();
    public ObservableCollection<DailyEntryDocumentChoice> Documents { get; } = new();
    public ObservableCollection<DailyEntryOperationChoice> Operations { get; } = new();
    public ObservableCollection<ProviderTemplateItem> Templates { get; } = new();
    public string RevisionLabel => _revision is null ? "اختر قالبًا منشورًا متوافقًا" : $"نسخة منشورة رقم {_revision.RevisionNumber}";
    public bool IsBelritra => Method == DailyEntryRuleMethod.Belritra;
    public DailyEntryDocumentChoice? SelectedDocument { get => _document; set { if (!CanEdit) return; _document = value; InvalidatePreview(); Notify(); } }
    public DailyEntryDirection Direction { get => _direction; set { if (!CanEdit) return; _direction = value; InvalidatePreview(); Notify(); } }
    public DailyEntryRuleMethod Method { get => _method; set { if (!CanEdit) return; _method = value; InvalidatePreview(); Notify(); } }
    public bool IsRuleEnabled { get => _enabled; set { if (!CanEdit) return; _enabled = value; InvalidatePreview(); Notify(); } }
    /// <summary>
    /// Changing the format re-fetches and re-validates the selected template's revision, because a
    /// revision accepted for one output type may not fit another; the task is not awaited.
    /// </summary>
    public ProviderTemplateOutputType Output { get => _output; set { if (!CanEdit) return; _output = value; InvalidatePreview(); Notify(); if (_template is not null) _ = SelectTemplateAsync(_template, default); } }
    /// <summary>
    /// A value not in Operations, including null, clears the selection, so PreviewAsync only ever
    /// runs for a listed operation.
    /// </summary>
    public DailyEntryOperationChoice? SelectedOperation { get => _operation; set { if (!CanEdit) return; _operation = Operations.Contains(value!) ? value : null; InvalidatePreview(); Notify(); } }
    public ProviderTemplateItem? SelectedTemplate {
        get => _template;
        // Re-selecting the same template is a no-op; otherwise the revision is cleared until
        // SelectTemplateAsync has fetched and validated the new one.
        set { if (!CanEdit || Equals(_template, value)) return; _template = value; _revision = null; InvalidatePreview(); Notify(); if (value is not null) _ = SelectTemplateAsync(value, default); }
    }
    /// <summary>
    /// Only rows still in Rules are loaded into the form; other values just set the selection.
    /// </summary>
    public DailyEntryRuleRow? SelectedRule { get => _row; set { if (!CanEdit) return; _row = value; if (value is not null && Rules.Contains(value)) Edit(value.Rule); Notify(); } }
    public IReadOnlyList<DailyEntryDirectionChoice> Directions { get; }
    public IReadOnlyList<ProviderTemplateOutputType> Outputs { get; }
    public IReadOnlyList<DailyEntryMethodChoice> Methods { get; }
    public AsyncRelayCommand SaveCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand NewCommand { get; }
    public AsyncRelayCommand TemplatesCommand { get; }
    public AsyncRelayCommand MoreTemplatesCommand { get; }
    public AsyncRelayCommand PreviewCommand { get; }
    public AsyncRelayCommand ReevaluateCommand { get; }

    public DailyEntryRulesViewModel(IDailyEntryDocumentRuleStore store, IDailyEntryRulesWorkspace workspace, IProviderTemplateClient client, IOperationalAuthorizationPolicy auth) {
        _store = store; _workspace = workspace; _client = client; _auth = auth;
        Directions = [new(DailyEntryDirection.Any, "الكل"), new(DailyEntryDirection.Positive, "موجب"), new(DailyEntryDirection.Negative, "سالب")];
        Outputs = [ProviderTemplateOutputType.Pdf, ProviderTemplateOutputType.Image, ProviderTemplateOutputType.Text];
        Methods = [new(DailyEntryRuleMethod.Inherit, "حسب الإعداد العام"), new(DailyEntryRuleMethod.Belritra, "Belritra"), new(DailyEntryRuleMethod.Local, "محلي")];
        // Each command's can-execute test repeats the guard at the top of its method, and Notify
        // re-raises them all after state changes.
        SaveCommand = new AsyncRelayCommand(() => SaveAsync(default), () => CanEdit);
        RefreshCommand = new AsyncRelayCommand(() => _context is { } context ? OpenAsync(context, default) : Task.CompletedTask, () => _open && !IsBusy);
        NewCommand = new RelayCommand(_ => NewRule(), _ => CanEdit);
        TemplatesCommand = new AsyncRelayCommand(() => LoadTemplatesAsync(false, default), () => CanEdit);
        MoreTemplatesCommand = new AsyncRelayCommand(() => LoadTemplatesAsync(true, default), () => CanEdit && HasMoreTemplates);
        PreviewCommand = new AsyncRelayCommand(() => PreviewAsync(default), () => CanEdit && _operation is not null);
        ReevaluateCommand = new AsyncRelayCommand(() => ReevaluateAsync(default), () => CanEdit && CanReevaluate);
    }

    /// <summary>
    /// Reloads everything for a context. It clears the form and lists first, so stale data is never
    /// shown while the reads run.
    /// </summary>
    public async Task OpenAsync(DailyEntryRulesContext context, CancellationToken ct = default) {
        // Refused during a save; SaveAsync clears _saving before calling this so its own reload
        // still runs.
        if (_saving) return;
        int generation = ++_generation;
        _context = context; _open = true; _loaded = false; _busy = true; Error = null; Status = null;
        Rules.Clear(); Documents.Clear(); Operations.Clear(); Templates.Clear(); _templateSkip = 0; HasMoreTemplates = false; Reset(); Notify();
        try {
            var rules = await _store.ReadAsync(context.AccountId, context.GroupLinkId, ct);
            var workspace = await _workspace.ReadAsync(context, ct);
            // A newer OpenAsync or a Close since this call started makes these results obsolete,
            // and they are discarded.
            if (generation != _generation || !_open) return;
            // The null-key "all documents" entry is added first so Documents[0] is always the
            // default selection set below.
            Documents.Add(new(null, "جميع المستندات"));
            // Only rules whose scope and owner match the current context are listed.
            foreach (var rule in rules.Where(IsOwned)) {
                Rules.Add(new(rule,
                    rule.Document is null ? "جميع المستندات" : workspace.Operations.FirstOrDefault(x => x.Document == rule.Document)?.DocumentName ?? rule.Document.DocumentKey,
                    rule.Binding.Method == DocumentDeliveryMethod.LocalGeneration ? "محلي" : "Belritra",
                    rule.Binding.Template?.DisplayName ?? "—",
                    !rule.IsEnabled ? "معطّلة" : rule.Binding.IsUnconfigured ? "تحتاج قالبًا" : "مهيأة"));
                // The label falls back from the workspace's document name to the raw DocumentKey;
                // AddDocument skips keys already present.
                AddDocument(rule.Document, workspace.Operations.FirstOrDefault(x => x.Document == rule.Document)?.DocumentName ?? rule.Document?.DocumentKey);
            }
            foreach (var operation in workspace.Operations) { Operations.Add(operation); AddDocument(operation.Document, operation.DocumentName); }
            _loaded = true; _document = Documents[0]; Coverage = workspace.Coverage; LastReview = workspace.LastReviewUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "لم تكتمل مراجعة المصدر بعد";
        } catch (Exception ex) { if (generation == _generation) Error = SafeError(ex); } finally { if (generation == _generation) { _busy = false; Notify(); } }
    }

    /// <summary>
    /// Bumping the generation makes any in-flight load, template or preview call drop its result.
    /// </summary>
    public void Close() { if (_saving) return; _open = false; _busy = false; _generation++; Rules.Clear(); Operations.Clear(); Templates.Clear(); Documents.Clear(); Reset(); Notify(); }

    /// <summary>
    /// With a group link the rule must be GroupLink-scoped and owned by GroupLinkId; without one,
    /// Account-scoped and owned by AccountId.
    /// </summary>
    private bool IsOwned(DailyEntryDocumentRule rule) {
        if (_context is null) return false;
        var scope = _context.GroupLinkId is not null ? DailyEntryRuleScope.GroupLink : DailyEntryRuleScope.Account;
        return rule.Scope == scope && rule.OwnerId == (_context.GroupLinkId ?? _context.AccountId);
    }

    /// <summary>
    /// A null key is skipped because the "all documents" entry already stands for it.
    /// </summary>
    private void AddDocument(DailyEntrySourceDocumentKey? key, string? label) {
        if (key is not null && !Documents.Any(x => x.Key == key))
            Documents.Add(new(key, label ?? key.DocumentKey));
    }

    /// <summary>
    /// Restores form defaults: method Inherit, any direction, enabled, PDF output. It also clears
    /// the workspace summary fields.
    /// </summary>
    private void Reset() {
        _editing = null; _row = null; _operation = null; _document = null; _template = null; _revision = null;
        _method = DailyEntryRuleMethod.Inherit; _direction = DailyEntryDirection.Any; _enabled = true; _output = ProviderTemplateOutputType.Pdf;
        InvalidatePreview(); Coverage = null; LastReview = null;
    }

    /// <summary>
    /// A new rule starts as Belritra, unlike Reset's Inherit. The output format carries over from
    /// the previous form.
    /// </summary>
    public void NewRule() { if (!CanEdit) return; _editing = null; _row = null; _document = Documents.FirstOrDefault(); _direction = DailyEntryDirection.Any; _enabled = true; _method = DailyEntryRuleMethod.Belritra; _template = null; _revision = null; Error = null; Status = null; InvalidatePreview(); Notify(); }

    /// <summary>
    /// Copies a stored rule into the form. Method becomes Local only for LocalGeneration bindings
    /// and Belritra otherwise, never Inherit; a missing output defaults to PDF.
    /// </summary>
    private void Edit(DailyEntryDocumentRule rule) {
        _editing = rule; _document = Documents.FirstOrDefault(x => x.Key == rule.Document); _direction = rule.Direction; _enabled = rule.IsEnabled;
        _method = rule.Binding.Method == DocumentDeliveryMethod.LocalGeneration ? DailyEntryRuleMethod.Local : DailyEntryRuleMethod.Belritra;
        _template = rule.Binding.Template; _revision = rule.Binding.Revision; _output = rule.Binding.Output ?? ProviderTemplateOutputType.Pdf;
        // Adds the rule's template if the current page lacks it, so the template selection can
        // still show it.
        if (_template is not null && !Templates.Contains(_template)) Templates.Add(_template);
        InvalidatePreview();
    }

    /// <summary>
    /// With more false the list restarts from offset zero; with more true the next page of 50 is
    /// appended.
    /// </summary>
    public async Task LoadTemplatesAsync(bool more, CancellationToken ct) {
        if (!CanEdit) return;
        int generation = _generation;
        _busy = true; Error = null; if (!more) { Templates.Clear(); _templateSkip = 0; } Notify();
        try {
            var page = await _client.ListAsync(_templateSkip, 50, ct);
            if (generation != _generation) return;
            // Only active templates with a published revision are offered.
            foreach (var item in page.Items.Where(x => x.IsActive && x.PublishedRevisionId is not null)) Templates.Add(item);
            if (_template is not null && !Templates.Contains(_template)) Templates.Add(_template);
            // The offset counts every returned item, including filtered ones, so it follows the
            // server's paging. Example: total 120 gives offsets 50, 100, then 120, where
            // HasMoreTemplates turns false; an empty page also stops paging.
            _templateSkip += page.Items.Count; HasMoreTemplates = page.Items.Count > 0 && _templateSkip < page.TotalCount;
        } catch (Exception ex) { if (generation == _generation) Error = SafeError(ex); } finally { if (generation == _generation) { _busy = false; Notify(); } }
    }

    /// <summary>
    /// The revision is only set after fetching the published revision and validating a binding for
    /// the current output; on any failure it stays null, so the form keeps asking for a compatible
    /// template.
    /// </summary>
    public async Task SelectTemplateAsync(ProviderTemplateItem template, CancellationToken ct) {
        if (!CanEdit) return;
        int generation = _generation; _template = template; _revision = null; _busy = true; Error = null; Notify();
        try {
            // A template with no published revision throws here, and SafeError maps that to the
            // "choose a compatible template" message.
            var revision = await _client.GetRevisionAsync(template.Id, template.PublishedRevisionId ?? throw new TemplateBindingNotReadyException(), ct);
            if (generation != _generation) return;
            new TemplateDeliveryBinding(ManualTemplateDocumentKind.DailyEntryNotice, DocumentDeliveryMethod.BelritraTemplate, template, revision, _output, "cyrilia-daily-entry-v1").Validate(false);
            _revision = revision;
        } catch (Exception ex) { if (generation == _generation) Error = SafeError(ex); } finally { if (generation == _generation) { _busy = false; Notify(); } }
    }

    /// <summary>
    /// Saving needs ManageTemplates permission, checked before anything is written.
    /// </summary>
    public async Task SaveAsync(CancellationToken ct) {
        if (!CanEdit || _context is null) return;
        if (!_auth.Authorize(OperationalOperation.ManageTemplates).Allowed) { Error = "ليس لديك صلاحية تعديل القوالب."; Notify(); return; }
        _saving = true; Error = null; Status = null; var context = _context; Notify();
        try {
            // An enabled Inherit rule is stored as no rule at all: an existing one is deleted and
            // nothing new is written.
            if (_method == DailyEntryRuleMethod.Inherit && _enabled) { if (_editing is not null) await _store.DeleteAsync(_editing, ct); }
            else {
                var binding = _method == DailyEntryRuleMethod.Belritra
                    ? new TemplateDeliveryBinding(ManualTemplateDocumentKind.DailyEntryNotice, DocumentDeliveryMethod.BelritraTemplate, _template, _revision, _output, "cyrilia-daily-entry-v1")
                    : TemplateDeliveryBinding.Local(ManualTemplateDocumentKind.DailyEntryNotice);
                // A disabled Belritra rule may be saved without a revision. It keeps its previous
                // binding or gets a blank one.
                if (!_enabled && _method == DailyEntryRuleMethod.Belritra && _revision is null) binding = _editing?.Binding ?? TemplateDeliveryBinding.New(ManualTemplateDocumentKind.DailyEntryNotice);
                // The flag is true for disabled rules, so a disabled rule is validated differently
                // from an enabled one.
                binding.Validate(!_enabled);
                // For enabled rules the revision is fetched again and compared to the one held;
                // any difference throws instead of saving a revision that has since changed.
                if (_enabled && binding.Revision is not null &&
                    await _client.GetRevisionAsync(binding.Template!.Id, binding.Revision.Id, ct) != binding.Revision)
                    throw new TemplateBindingNotReadyException();
                // An edit copies the existing rule with a with-expression so its other fields are
                // kept; a new rule gets the scope and owner rules IsOwned accepts.
                var row = (_editing ?? DailyEntryDocumentRule.New(context.GroupLinkId is null ? DailyEntryRuleScope.Account : DailyEntryRuleScope.GroupLink, context.GroupLinkId ?? context.AccountId)) with { Document = _document?.Key, Direction = _direction, IsEnabled = _enabled, Binding = binding };
                await _store.SaveAsync(row, ct);
            }
            // Status is set after the reload because OpenAsync clears it.
            _saving = false; await OpenAsync(context, ct); Status = "تم الحفظ. المعاينة تستخدم الإعدادات المحفوظة؛ الرسائل السابقة تبقى كما هي.";
        } catch (Exception ex) { Error = SafeError(ex); } finally { _saving = false; Notify(); }
    }

    /// <summary>
    /// The operation is copied before awaiting so a selection change during the request does not
    /// affect it. The old preview is cleared first, so a failure leaves none shown.
    /// </summary>
    public async Task PreviewAsync(CancellationToken ct) {
        if (!CanEdit || _context is null || _operation is null || !Operations.Contains(_operation)) return;
        int generation = _generation;
        var operation = _operation;
        _busy = true; Error = null; InvalidatePreview(); Notify();
        try {
            var preview = await _workspace.PreviewAsync(_context, operation.EventId, ct);
            if (generation != _generation) return;
            // Re-evaluation is offered only when the preview says so, and any form change clears
            // it again through InvalidatePreview.
            PreviewText = preview.Content; CanReevaluate = preview.CanReevaluate;
        } catch (Exception ex) { if (generation == _generation) Error = SafeError(ex); } finally { if (generation == _generation) { _busy = false; Notify(); } }
    }

    /// <summary>
    /// Uses the saving flag, so editing, reloading and closing stay blocked until the workspace
    /// answers; the preview is cleared afterwards because the operation's state may have changed.
    /// </summary>
    public async Task ReevaluateAsync(CancellationToken ct) {
        if (!CanEdit || !CanReevaluate || _operation is null || _context is null) return;
        if (!_auth.Authorize(OperationalOperation.ManageTemplates).Allowed) { Error = "ليس لديك صلاحية تعديل القوالب."; Notify(); return; }
        _saving = true; Error = null; Notify();
        try { var changed = await _workspace.ReevaluateAsync(_context, _operation.EventId, ct); Status = changed ? "أصبحت العملية مؤهلة لإعادة الفحص لكل وجهاتها؛ لم يتم إرسال رسالة الآن." : "تغيرت حالة العملية أو لها خطة محفوظة؛ لم تتم إعادة التقييم."; InvalidatePreview(); }
        catch (Exception ex) { Error = SafeError(ex); } finally { _saving = false; Notify(); }
    }

    private void InvalidatePreview() { PreviewText = null; CanReevaluate = false; }
    /// <summary>
    /// Turns exceptions into fixed user-facing messages: concurrency conflicts, provider 401 and
    /// 403, and binding or argument errors each get their own text, and anything else a generic
    /// one.
    /// </summary>
    private static string SafeError(Exception ex) => ex switch {
        TemplateBindingConcurrencyException => "تغيّر الإعداد لدى مستخدم آخر؛ أعد التحميل قبل الحفظ.",
        ProviderTemplateException p when p.HttpStatusCode == 401 => "سجّل الدخول إلى Belritra ثم أعد المحاولة.",
        ProviderTemplateException p when p.HttpStatusCode == 403 => "تواصل مع مسؤول الخدمة لمراجعة صلاحيات القوالب.",
        ArgumentException or TemplateBindingNotReadyException => "اختر قالب يومية منشورًا متوافقًا مع صيغة الإخراج، أو أعد تحميل العملية المحددة.",
        _ => "تعذّر إكمال الطلب. أعد التحميل؛ لم يتم تحويل الإرسال إلى طريقة أخرى."
    };
    /// <summary>
    /// A null property name tells bindings that every property may have changed; all command states
    /// are then re-queried.
    /// </summary>
    private void Notify() { PropertyChanged?.Invoke(this, new(null)); foreach (var c in new[] { SaveCommand, RefreshCommand, TemplatesCommand, MoreTemplatesCommand, PreviewCommand, ReevaluateCommand }) c?.RaiseCanExecuteChanged(); NewCommand?.RaiseCanExecuteChanged(); }
    public event PropertyChangedEventHandler? PropertyChanged;
}
