/*
 * Backs a template-management screen. It loads message templates, accounts and enabled groups from
 * two stores, and shows the selected template's versions and assignments. From there the user can
 * create templates, add versions from an edited draft and assign a version to an operation. Every
 * store call captures AccessVersion before awaiting, and the detail-related ones also capture a
 * details generation. Results are published only if neither counter moved and viewing is still
 * allowed, so a suspend, an authorization change or a newer selection silently drops stale
 * results. Authorization is re-polled whenever RefreshCommand's CanExecuteChanged fires, and a
 * changed decision resets all state.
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
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Messages;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Application.Templates;

using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Cyrilia.WhatsApp.Desktop.Presentation.Templates;
namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class TemplatesViewModel : INotifyPropertyChanged
{
    private readonly IMessageTemplateStore _store;
    private readonly IAccountReadStore _accounts;
    private readonly ILogger<TemplatesViewModel> _logger;
    private readonly IOperationalAuthorizationPolicy _authorization;
    /// <summary>
    /// _loaded becomes true only after all three reads in LoadAsync publish; an authorization
    /// change resets it so EnsureLocalTemplatesLoadedAsync loads again.
    /// </summary>
    private bool _loaded, _busy;
    private string? _error, _status;
    private MessageTemplateListItem? _selectedTemplate;
    private MessageTemplateDetails? _details;
    private MessageTemplateVersionItem? _selectedVersion;
    private string _draftText = "";
    private string _newTemplateCode = "";
    private string _newTemplateName = "";
    private string _newTemplateText = "";
    private TemplateOperationOption? _selectedOperation;
    private AccountListItem? _selectedAccount;
    private WhatsAppGroupCatalogItem? _selectedGroup;
    /// <summary>
    /// Default assignment priority; PresentationAccessChanged restores the same 100.
    /// </summary>
    private int _priority = 100;
    /// <summary>
    /// Incremented by each LoadDetailsAsync, by a suspend and by an authorization change; async
    /// work that captured an older value discards its result.
    /// </summary>
    private int _detailsGeneration;
    public TemplateBindingEditorViewModel? DeliverySettings { get; set; }

    public TemplatesViewModel(IMessageTemplateStore store, IAccountReadStore accounts, ILogger<TemplatesViewModel>? logger = null,
        IOperationalAuthorizationPolicy? authorization = null)
    {
        // A missing logger or policy is replaced by a shared default instance.
        _store = store; _accounts = accounts; _logger = logger ?? NullLogger<TemplatesViewModel>.Instance; _authorization = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
        // Each command is given the policy, the ManageTemplates operation and Deny as its denial
        // callback; its predicate also requires CanView and not IsBusy.
        RefreshCommand = new(() => LoadAsync(CancellationToken.None), () => CanView && !IsBusy, _authorization,
            OperationalOperation.ManageTemplates, Deny);
        CreateTemplateCommand = new(() => CreateTemplateAsync(CancellationToken.None), () => CanView && !IsBusy, _authorization,
            OperationalOperation.ManageTemplates, Deny);
        CreateVersionCommand = new(() => CreateVersionAsync(CancellationToken.None), () => CanView && SelectedTemplate is not null && !IsBusy,
            _authorization, OperationalOperation.ManageTemplates, Deny);
        // Assigning additionally needs both a selected version and a selected operation.
        AssignCommand = new(() => AssignAsync(CancellationToken.None), () => CanView && SelectedVersion is not null && SelectedOperation is not null && !IsBusy,
            _authorization, OperationalOperation.ManageTemplates, Deny);
        Operations = new(TemplateOperationCatalog.All);
        // Subscribes through the weak-event manager to the shared money display Options only, so
        // the preview re-renders when those options change without the settings object holding
        // this view model alive.
        System.ComponentModel.PropertyChangedEventManager.AddHandler(
            Cyrilia.WhatsApp.Desktop.Services.MoneyDisplaySettings.Current,
            OnMoneyDisplaySettingsChanged, nameof(Cyrilia.WhatsApp.Desktop.Services.MoneyDisplaySettings.Options));
        // Must run after the commands exist, because it hooks RefreshCommand's CanExecuteChanged.
        WatchPresentationAccess();
    }
    public ObservableCollection<MessageTemplateListItem> Templates { get; } = [];
    public ObservableCollection<MessageTemplateVersionItem> Versions { get; } = [];
    public ObservableCollection<TemplateAssignmentItem> Assignments { get; } = [];
    public ObservableCollection<AccountListItem> Accounts { get; } = [];
    public ObservableCollection<WhatsAppGroupCatalogItem> Groups { get; } = [];
    public ObservableCollection<TemplateOperationOption> Operations { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand CreateTemplateCommand { get; }
    public AsyncRelayCommand CreateVersionCommand { get; }
    public AsyncRelayCommand AssignCommand { get; }
    /// <summary>
    /// Every change also re-raises IsEmpty and the can-execute state of all four commands.
    /// </summary>
    public bool IsBusy { get => _busy; private set { _busy = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsEmpty)); RaiseCommands(); } }
    /// <summary>
    /// True only once a load has completed, nothing is running and the list is empty, so the empty
    /// state is not shown before the first load.
    /// </summary>
    public bool IsEmpty => _loaded && !IsBusy && Templates.Count == 0;
    public bool HasSelection => SelectedTemplate is not null;
    public string? ErrorMessage { get => _error; private set { _error = value; OnPropertyChanged(); } }
    public string? StatusMessage { get => _status; private set { _status = value; OnPropertyChanged(); } }
    public MessageTemplateListItem? SelectedTemplate
    {
        get => _selectedTemplate;
        // Starts the selection without awaiting it; _selectedTemplate is set before the first
        // await, so an accepted value is returned by the getter at once while details load in the
        // background.
        set => SelectTemplateAsync(value, CancellationToken.None);
    }

    public async Task SelectTemplateAsync(MessageTemplateListItem? value, CancellationToken cancellationToken = default)
    {
        // Reselecting the same object does nothing, and a non-null template is refused while
        // viewing is not allowed; clearing to null is accepted even then.
        if (ReferenceEquals(_selectedTemplate, value) || (value is not null && !CanView)) return;
        _selectedTemplate = value;
        OnPropertyChanged(nameof(SelectedTemplate));
        OnPropertyChanged(nameof(HasSelection));
        RaiseCommands();
        await LoadDetailsAsync(value?.MessageTemplateId, cancellationToken);
    }
    public MessageTemplateVersionItem? SelectedVersion
    {
        get => _selectedVersion;
        // Selecting a version replaces DraftText with that version's text, discarding unsaved
        // draft edits; null yields an empty draft.
        set { _selectedVersion = value; OnPropertyChanged(); DraftText = value?.TemplateText ?? ""; OnPropertyChanged(nameof(PreviewText)); RaiseCommands(); }
    }
    public string DraftText { get => _draftText; set { _draftText = value ?? ""; OnPropertyChanged(); OnPropertyChanged(nameof(PreviewText)); } }
    /// <summary>
    /// Recomputed on each read from the draft and the current money display options.
    /// </summary>
    public string PreviewText => MessageTemplatePreview.RenderSample(DraftText, Desktop.Services.MoneyDisplaySettings.Current.Options);
    private void OnMoneyDisplaySettingsChanged(object? sender, PropertyChangedEventArgs args)
        => OnPropertyChanged(nameof(PreviewText));
    public string NewTemplateCode { get => _newTemplateCode; set { _newTemplateCode = value ?? ""; OnPropertyChanged(); } }
    public string NewTemplateName { get => _newTemplateName; set { _newTemplateName = value ?? ""; OnPropertyChanged(); } }
    public string NewTemplateText { get => _newTemplateText; set { _newTemplateText = value ?? ""; OnPropertyChanged(); } }
    public TemplateOperationOption? SelectedOperation { get => _selectedOperation; set { _selectedOperation = value; OnPropertyChanged(); RaiseCommands(); } }
    public AccountListItem? SelectedAccount { get => _selectedAccount; set { _selectedAccount = value; OnPropertyChanged(); } }
    public WhatsAppGroupCatalogItem? SelectedGroup { get => _selectedGroup; set { _selectedGroup = value; OnPropertyChanged(); } }
    public int Priority { get => _priority; set { _priority = value; OnPropertyChanged(); } }
    public async Task<bool> LoadHistoricalVersionAsync(MessageTemplateSnapshot snapshot, CancellationToken ct)
    {
        // Refuses while busy, without ManageTemplates permission, or when the snapshot carries no
        // local version id.
        if (IsBusy || !_authorization.Authorize(OperationalOperation.ManageTemplates).Allowed ||
            snapshot.LocalVersionId is not { } versionId)
            return false;
        // Captured before the reads and checked after them, so a suspend or authorization change
        // in between makes the method return false.
        var access = AccessVersion;
        var templates = await _store.ReadTemplatesAsync(ct);
        ct.ThrowIfCancellationRequested();
        if (!CanPublishRead(access)) return false;
        // Matches the snapshot key to a template code with ordinal comparison; SingleOrDefault
        // throws if more than one template has that code.
        var template = templates.SingleOrDefault(item => string.Equals(item.TemplateCode, snapshot.Key, StringComparison.Ordinal));
        if (template is null) return false;
        var details = await _store.ReadDetailsAsync(template.MessageTemplateId, ct);
        ct.ThrowIfCancellationRequested();
        // The version must match the snapshot's version id, the template id and the snapshot's
        // version number together.
        var version = details?.Versions.SingleOrDefault(item =>
            item.MessageTemplateVersionId == versionId &&
            item.MessageTemplateId == template.MessageTemplateId && item.VersionNo == snapshot.Version);
        // details is non-null here because version came from it; the template code and id are
        // re-checked against the freshly read details.
        if (version is null || details!.Template.TemplateCode != snapshot.Key ||
            details.Template.MessageTemplateId != template.MessageTemplateId || !CanPublishRead(access)) return false;
        // Writes the backing field instead of the SelectedTemplate setter, which would start
        // LoadDetailsAsync and clear the lists being filled; Templates and Versions are appended
        // to without clearing, and Assignments are left as they were.
        _selectedTemplate = template;
        _details = details;
        Templates.Add(template);
        foreach (var item in details.Versions) Versions.Add(item);
        // Goes through the setter so DraftText and PreviewText follow the historical version.
        SelectedVersion = version;
        OnPropertyChanged(nameof(SelectedTemplate)); OnPropertyChanged(nameof(HasSelection)); RaiseCommands();
        return true;
    }
    public async Task EnsureLoadedAsync(CancellationToken ct)
    {
        // With the replacement presentation and a workspace, only an attached workspace loads its
        // defaults and the method returns either way; with no workspace it falls through to the
        // paths below.
        if (UseReplacementPresentation)
        {
            if (Workspace is { } workspace)
            {
                if (workspace.IsAttached) await workspace.EnsureDefaultsAsync(ct);
                return;
            }
        }

        // Delivery settings, when set, take over loading; otherwise the local lists load once.
        if (DeliverySettings is not null)
            await DeliverySettings.EnsureOverviewLoadedAsync(ct);
        else
            await EnsureLocalTemplatesLoadedAsync(ct);
    }

    public async Task EnsureLocalTemplatesLoadedAsync(CancellationToken ct = default)
    {
        // Loads only while _loaded is false; ReloadLocalTemplatesAsync below loads
        // unconditionally.
        if (!_loaded) await LoadAsync(ct);
    }

    public Task ReloadLocalTemplatesAsync(CancellationToken cancellationToken = default)
        => LoadAsync(cancellationToken);

    /// <summary>
    /// Clears messages in either mode; only create mode also empties the three new-template fields.
    /// </summary>
    public void BeginLocalEditor(bool create)
    {
        ErrorMessage = null;
        StatusMessage = null;
        if (create)
            NewTemplateCode = NewTemplateName = NewTemplateText = "";
    }

    /// <summary>
    /// Reads templates, accounts and the group catalog in turn, replacing each list only after its
    /// read returns with access still current. An aborted load leaves later lists untouched and
    /// _loaded false, and IsBusy is reset in finally on every path.
    /// </summary>
    private async Task LoadAsync(CancellationToken ct)
    {
        if (IsBusy) return;
        if (!CanView) return;
        var access = AccessVersion;
        IsBusy = true; ErrorMessage = null;
        try
        {
            var templates = await _store.ReadTemplatesAsync(ct); if (!CanPublishRead(access)) return; Templates.Clear();
            foreach (var item in templates) Templates.Add(item);
            var accounts = await _accounts.ReadPageAsync(new(500, null, null, true, default, null), ct); if (!CanPublishRead(access)) return; Accounts.Clear();
            foreach (var item in accounts) Accounts.Add(item);
            var groups = await _accounts.ReadGroupCatalogAsync(ct); if (!CanPublishRead(access)) return; Groups.Clear();
            // Only enabled groups are offered for assignment.
            foreach (var item in groups.Where(x => x.IsEnabled)) Groups.Add(item);
            _loaded = true;
            OnPropertyChanged(nameof(IsEmpty));
            // Keeps the previous selection by id if it is still listed, else takes the first
            // template; e.g. with templates 7 and 9 and 9 selected, 9 stays, but if 9 is gone, 7
            // is chosen.
            var selectedId = SelectedTemplate?.MessageTemplateId;
            var selected = Templates.FirstOrDefault(item => item.MessageTemplateId == selectedId) ?? Templates.FirstOrDefault();
            // When the chosen item is the same object as the current selection (for example both
            // null), SelectTemplateAsync would ignore it, so details are reloaded directly.
            if (ReferenceEquals(selected, SelectedTemplate))
                await LoadDetailsAsync(selected?.MessageTemplateId, ct);
            else
                await SelectTemplateAsync(selected, ct);
        }
        catch (Exception ex) { Failure(ex, "TEMPLATES_LOAD_FAILED", ReplacementText.TemplatesLoadFailed, "تحقق من الاتصال ثم أعد المحاولة."); }
        finally { IsBusy = false; }
    }
    /// <summary>
    /// Each call takes a new generation, so an older call still awaiting its read finds the counter
    /// moved and drops its result. The lists and version are cleared before the read, so the
    /// previous template's details disappear as soon as the selection changes.
    /// </summary>
    private async Task LoadDetailsAsync(long? id, CancellationToken ct)
    {
        var generation = ++_detailsGeneration;
        var access = AccessVersion;
        _details = null; Versions.Clear(); Assignments.Clear(); SelectedVersion = null;
        if (id is null) return;
        try
        {
            var details = await _store.ReadDetailsAsync(id.Value, ct);
            // Publishes only if access is unchanged, no newer load started and the same template
            // is still selected; a null result leaves the lists empty.
            if (!CanPublishRead(access) || generation != _detailsGeneration || SelectedTemplate?.MessageTemplateId != id) return;
            _details = details; if (details is null) return;
            foreach (var item in details.Versions) Versions.Add(item);
            foreach (var item in details.Assignments) Assignments.Add(item);
            SelectedVersion = Versions.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // Errors from superseded loads or a changed access are dropped rather than shown.
            if (CanPublishRead(access) && generation == _detailsGeneration)
                Failure(ex, "TEMPLATE_DETAILS_LOAD_FAILED", "تعذر تحميل نسخ وتعيينات القالب.", "حدد القالب ثم أعد المحاولة.");
        }
    }
    private async Task CreateTemplateAsync(CancellationToken ct)
    {
        if (IsBusy) return;
        // Code and initial text are required while the name may be empty; these checks report
        // errors without setting IsBusy.
        if (string.IsNullOrWhiteSpace(NewTemplateCode) || string.IsNullOrWhiteSpace(NewTemplateText)) { ErrorMessage = "كود القالب والنص الأولي مطلوبان."; return; }
        if (!TryValidateTemplateText(NewTemplateText, out var textError)) { ErrorMessage = textError; return; }
        IsBusy = true; ErrorMessage = null;
        // If the access version has changed after the store call, the result is not published at
        // all.
        var access = AccessVersion;
        try
        {
            var result = await _store.CreateTemplateAsync(new(NewTemplateCode, NewTemplateName, NewTemplateText), ct);
            if (!CanPublishRead(access)) return;
            // Only the TEMPLATE_CODE_EXISTS error code gets its own message; any other failure
            // shows a generic one.
            if (!result.Succeeded) { ErrorMessage = result.ErrorCode == "TEMPLATE_CODE_EXISTS" ? "كود القالب موجود مسبقًا." : "تعذر إنشاء القالب."; return; }
            StatusMessage = "تم إنشاء القالب بإصداره الأول.";
            // LastSavedTemplateId and the incremented TextSaveVersion let observers react to a
            // saved text; the counter is announced explicitly because its private setter raises no
            // notification.
            LastSavedTemplateId = result.EntityId;
            TextSaveVersion++;
            OnPropertyChanged(nameof(TextSaveVersion));
            NewTemplateCode = NewTemplateName = NewTemplateText = "";
            // Reloads the list and selects the new template by its entity id, falling back to the
            // first template if that id is not listed.
            await ReloadTemplatesSelectingAsync(result.EntityId, access, ct);
        }
        catch (Exception ex) { Failure(ex, "TEMPLATE_CREATE_FAILED", "تعذر إنشاء القالب.", "راجع المدخلات ثم أعد المحاولة."); }
        finally { IsBusy = false; }
    }

    private async Task CreateVersionAsync(CancellationToken ct)
    {
        // Nothing happens for an empty draft or no selection; unlike template creation, no message
        // is shown.
        if (SelectedTemplate is null || string.IsNullOrWhiteSpace(DraftText)) return;
        if (!TryValidateTemplateText(DraftText, out var draftError)) { ErrorMessage = draftError; return; }
        var templateId = SelectedTemplate.MessageTemplateId;
        var access = AccessVersion;
        // The template id, access version and generation are captured so CanPublishContext can
        // drop the result if the user switched templates or access changed during the save.
        var generation = _detailsGeneration;
        IsBusy = true; ErrorMessage = null;
        try
        {
            var result = await _store.CreateVersionAsync(new(templateId, DraftText), ct);
            if (!CanPublishContext(access, templateId, generation)) return;
            if (!result.Succeeded) { ErrorMessage = "تعذر إنشاء نسخة جديدة."; return; }
            StatusMessage = "تم حفظ إصدار جديد مع الاحتفاظ بالإصدارات السابقة.";
            LastSavedTemplateId = templateId;
            TextSaveVersion++;
            OnPropertyChanged(nameof(TextSaveVersion));
            // Reloading goes through selection, which ends with LoadDetailsAsync making the first
            // listed version the SelectedVersion.
            await ReloadTemplatesSelectingAsync(templateId, access, ct);
        }
        catch (Exception ex) { Failure(ex, "TEMPLATE_VERSION_CREATE_FAILED", "تعذر إنشاء نسخة القالب.", "راجع النص ثم أعد المحاولة."); }
        finally { IsBusy = false; }
    }

    private async Task AssignAsync(CancellationToken ct)
    {
        if (SelectedVersion is null || SelectedOperation is null) return;
        // The template id comes from the selected version, not from SelectedTemplate.
        var templateId = SelectedVersion.MessageTemplateId;
        var access = AccessVersion;
        var generation = _detailsGeneration;
        IsBusy = true; ErrorMessage = null;
        try
        {
            // Account and group are optional and sent as null when nothing is selected; Priority
            // defaults to 100.
            var result = await _store.AssignVersionAsync(new(SelectedVersion.MessageTemplateVersionId, SelectedOperation.Code,
                SelectedAccount?.NotificationAccountId, SelectedGroup?.WhatsAppGroupId, Priority), ct);
            if (!CanPublishContext(access, templateId, generation)) return;
            // ACTIVE_ASSIGNMENT_EXISTS gets a specific message about an active assignment already
            // existing for the same operation, account and group.
            if (!result.Succeeded) { ErrorMessage = result.ErrorCode == "ACTIVE_ASSIGNMENT_EXISTS" ? "يوجد تعيين مفعّل مسبقًا لنفس العملية والحساب والمجموعة." : "تعذر إنشاء تعيين القالب."; return; }
            StatusMessage = "تم ربط الإصدار بالعملية المحددة.";
            // Only Assignments are refreshed from a second details read, so Versions,
            // SelectedVersion and the draft stay as they were; a null result empties the list.
            var details = await _store.ReadDetailsAsync(templateId, ct);
            if (!CanPublishContext(access, templateId, generation)) return;
            Assignments.Clear();
            foreach (var item in details?.Assignments ?? []) Assignments.Add(item);
            AssignmentSaveVersion++;
            OnPropertyChanged(nameof(AssignmentSaveVersion));
        }
        catch (Exception ex) { Failure(ex, "TEMPLATE_ASSIGN_FAILED", "تعذر إنشاء تعيين القالب.", "راجع الحساب والعملية ثم أعد المحاولة."); }
        finally { IsBusy = false; }
    }


    /// <summary>
    /// Runs inside the caller's busy window with the caller's access version, so a change during
    /// the reload stops it before the list is replaced; selection follows the same reference check
    /// as LoadAsync.
    /// </summary>
    private async Task ReloadTemplatesSelectingAsync(long? id, long access, CancellationToken ct)
    {
        var templates = await _store.ReadTemplatesAsync(ct); if (!CanPublishRead(access)) return; Templates.Clear(); foreach (var item in templates) Templates.Add(item);
        var selected = Templates.FirstOrDefault(x => x.MessageTemplateId == id) ?? Templates.FirstOrDefault();
        if (ReferenceEquals(selected, SelectedTemplate)) await LoadDetailsAsync(selected?.MessageTemplateId, ct);
        else await SelectTemplateAsync(selected, ct);
    }
    /// <summary>
    /// Raising RefreshCommand here also fires PresentationAccessChanged, so every busy, selection
    /// or operation change re-polls authorization.
    /// </summary>
    private void RaiseCommands() { RefreshCommand.RaiseCanExecuteChanged(); CreateTemplateCommand.RaiseCanExecuteChanged(); CreateVersionCommand.RaiseCanExecuteChanged(); AssignCommand.RaiseCanExecuteChanged(); }

    private static bool TryValidateTemplateText(string? text, out string? error)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            error = "نص القالب مطلوب.";
            return false;
        }

        var validation = MessageTemplateTokenValidator.Validate(text);
        if (validation.IsValid)
        {
            error = null;
            return true;
        }

        // Unknown tokens are joined with an Arabic comma; e.g. tokens x and y are appended as x،
        // y.
        error = "يحتوي القالب على متغيرات غير معروفة: " + string.Join("، ", validation.UnknownTokens);
        return false;
    }

    /// <summary>
    /// Logs the denial through the shared reporter and shows its display text.
    /// </summary>
    private void Deny(OperationalAuthorizationDecision decision)
        => ErrorMessage = DesktopUiFailureReporter.AuthorizationDenied(_logger, OperationalOperation.ManageTemplates, decision).DisplayText;

    /// <summary>
    /// Logs the exception under the Templates area with the reason code, message and suggested
    /// action, and shows the reporter's display text.
    /// </summary>
    private void Failure(Exception exception, string reasonCode, string message, string action)
        => ErrorMessage = DesktopUiFailureReporter.Capture(_logger, exception, "Templates", reasonCode, message, action).DisplayText;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// A null name, as passed by the reset and presentation methods, tells bindings that every
    /// property changed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));

    /// <summary>
    /// Bumped by SuspendPresentation and by an authorization change; AuthorizationVersion only by
    /// the latter.
    /// </summary>
    public long AccessVersion { get; private set; }
    public long AuthorizationVersion { get; private set; }
    /// <summary>
    /// Evaluated on every read, so it reflects the policy at that moment.
    /// </summary>
    public bool CanView => _presentationActive && _authorization.Authorize(OperationalOperation.ManageTemplates).Allowed;
    public bool UseReplacementPresentation { get; set; }
    public TemplateWorkspaceModel? Workspace { get; set; }
    public int AssignmentSaveVersion { get; private set; }
    public int TextSaveVersion { get; private set; }
    public long? LastSavedTemplateId { get; private set; }
    public bool HasLocalTemplatesLoaded => _loaded;
    /// <summary>
    /// Stricter than CanPublishRead: the captured template must still be selected and no details
    /// load may have started since.
    /// </summary>
    private bool CanPublishContext(long access, long templateId, int generation)
    {
        return CanPublishRead(access)
            && SelectedTemplate?.MessageTemplateId == templateId
            && generation == _detailsGeneration;
    }

    /// <summary>
    /// _accessAllowed is overwritten in the constructor with the first authorization result before
    /// any change is tracked.
    /// </summary>
    private bool _accessAllowed = false, _presentationActive = true;
    private void WatchPresentationAccess()
    {
        _accessAllowed = _authorization.Authorize(OperationalOperation.ManageTemplates).Allowed;
        // RefreshCommand's CanExecuteChanged serves as the trigger for re-checking authorization.
        RefreshCommand.CanExecuteChanged += PresentationAccessChanged;
    }

    private void PresentationAccessChanged(object? sender, EventArgs args)
    {
        var allowed = _authorization.Authorize(OperationalOperation.ManageTemplates).Allowed;
        // Only a flip of the decision resets state; this also stops the RaiseCommands call below
        // from resetting a second time.
        if (allowed == _accessAllowed) return;
        _accessAllowed = allowed;
        // Bumping the access version and generation makes every in-flight read and save discard
        // its result.
        AccessVersion++;
        AuthorizationVersion++;
        _detailsGeneration++;
        _loaded = false;
        // Backing fields are written directly to skip the setters' reloads and notifications; one
        // OnPropertyChanged(null) then refreshes all bindings.
        _selectedTemplate = null;
        _selectedVersion = null;
        _details = null;
        LastSavedTemplateId = null;
        _selectedOperation = null;
        _selectedAccount = null;
        _selectedGroup = null;
        _priority = 100;
        _draftText = _newTemplateCode = _newTemplateName = _newTemplateText = string.Empty;
        _status = _error = null;
        Templates.Clear(); Versions.Clear(); Assignments.Clear(); Accounts.Clear(); Groups.Clear();
        OnPropertyChanged(null);
        RaiseCommands();
    }

    /// <summary>
    /// For example, a load that captured 4 publishes nothing once a suspend has moved AccessVersion
    /// to 5.
    /// </summary>
    private bool CanPublishRead(long version) => CanView && version == AccessVersion;
    /// <summary>
    /// Only re-enables viewing; it neither bumps counters nor reloads data dropped while suspended.
    /// </summary>
    public void ResumePresentation()
    {
        _presentationActive = true;
        OnPropertyChanged(null);
        RaiseCommands();
    }
    /// <summary>
    /// Bumps AccessVersion and the generation so in-flight work is discarded, but keeps the loaded
    /// lists and _loaded unchanged.
    /// </summary>
    public void SuspendPresentation()
    {
        _presentationActive = false;
        AccessVersion++;
        _detailsGeneration++;
        OnPropertyChanged(null);
        RaiseCommands();
    }
}
