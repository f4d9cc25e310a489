/*
 * Lets an operator page through provider templates, load the current published revision of a
 * chosen one, pick a supported output type and fill its inputs, then enqueue a manual campaign in
 * the outbound store. Inputs come either from generic schema fields or, when both account services
 * are supplied, from an AccountTemplateDataViewModel. The flags _busy and _pending, plus the
 * authorization policy, gate every edit through CanEdit. _accessGeneration discards async results
 * that return after access changed. A failed enqueue keeps its command for an identical retry
 * until Abandon clears it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class TemplateSendViewModel : INotifyPropertyChanged
{
    private readonly IProviderTemplateClient _client;
    private readonly IOutboundOperationsStore _queue;
    private readonly IOperationalAuthorizationPolicy _authorization;
    private ProviderTemplateItem? _selectedTemplate;
    private ProviderTemplateRevision? _revision;
    private ProviderTemplateOutputType _output;
    /// <summary>
    /// Command built by the first QueueAsync attempt. It is kept after a failed enqueue so a retry
    /// resends the same command, and while it is set CanEdit is false so the inputs cannot change.
    /// </summary>
    private EnqueueManualCampaignCommand? _pending;
    private bool _busy;
    /// <summary>
    /// Count of items already received from the provider, used as the offset for the next page.
    /// </summary>
    private int _skip;
    private bool _hasMore = true;
    private string? _error;
    private string? _status;
    /// <summary>
    /// Set by InitializeAsync; after that, choosing a template starts loading its published
    /// revision straight away.
    /// </summary>
    private bool _automaticSelection;
    /// <summary>
    /// Incremented on every authorization change. Async loads capture it before awaiting and drop
    /// their result if it moved.
    /// </summary>
    private int _accessGeneration;
    public ObservableCollection<ProviderTemplateItem> Templates { get; } = new();
    public ObservableCollection<ProviderTemplateOutputType> Outputs { get; } = new();
    public ObservableCollection<TemplateInputField> Fields { get; } = new();

    public TemplateSendViewModel(
        IProviderTemplateClient client,
        IOutboundOperationsStore queue,
        IOperationalAuthorizationPolicy? authorization = null,
        IAccountReadStore? accounts = null,
        IManualTemplateDataPreparer? dataPreparer = null)
    {
        _client = client;
        _queue = queue;
        // With no policy supplied, every operation is authorized by the permissive instance.
        _authorization = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
        _authorization.Changed += HandleAuthorizationChanged;
        // Account-data mode needs both services; with either missing the view uses the generic
        // schema fields.
        if (accounts is not null && dataPreparer is not null)
            AccountData = new AccountTemplateDataViewModel(accounts, dataPreparer, () => CanEdit);
        LoadCommand = new AsyncRelayCommand(() => LoadAsync(default), () => CanEdit, _authorization, OperationalOperation.SendMessages);
        LoadMoreCommand = new AsyncRelayCommand(() => LoadMoreAsync(default), () => CanEdit && HasMore, _authorization, OperationalOperation.SendMessages);
        // Does nothing when no template is selected or the selected one has no published revision.
        SelectRevisionCommand = new AsyncRelayCommand(() => SelectedTemplate?.PublishedRevisionId is { } revision ? SelectRevisionAsync(SelectedTemplate.Id, revision, default) : Task.CompletedTask, () => CanEdit, _authorization, OperationalOperation.SendMessages);
        // Not tied to the authorization policy, so a pending attempt can still be dropped after
        // access is revoked.
        AbandonCommand = new AsyncRelayCommand(() => { Abandon(); return Task.CompletedTask; }, () => !_busy && _pending is not null);
    }
    public AccountTemplateDataViewModel? AccountData { get; }
    public bool UsesAccountData => AccountData is not null;
    public bool UsesGenericFields => AccountData is null;
    public AsyncRelayCommand LoadCommand { get; }
    public AsyncRelayCommand LoadMoreCommand { get; }
    public AsyncRelayCommand SelectRevisionCommand { get; }
    public AsyncRelayCommand AbandonCommand { get; }
    public ProviderTemplateItem? SelectedTemplate {
        get => _selectedTemplate;
        set {
            // Ignored while busy, while an attempt is pending, when unauthorized, or when the
            // value equals the current one.
            if (!CanEdit || Equals(_selectedTemplate, value)) return;
            _selectedTemplate = value;
            ClearRevision();
            _error = null; _status = null; Changed(nameof(SelectedTemplate));
            Notify();
            // The task is not awaited; SelectRevisionAsync records its own failures in Error.
            if (_automaticSelection && value?.PublishedRevisionId is { } revision)
                _ = SelectRevisionAsync(value.Id, revision, default);
        }
    }

    private void HandleAuthorizationChanged(object? sender, EventArgs e)
    {
        // Any ListAsync or GetRevisionAsync already in flight will see a different generation and
        // discard its result.
        _accessGeneration++;
        AccountData?.InvalidateAccess();
        Notify();
    }
    public ProviderTemplateOutputType Output {
        get => _output;
        // AccountData receives the new output, and BuildPreparedDelivery later rejects prepared
        // data whose output differs from this one.
        set { if (!CanEdit) return; _output = value; AccountData?.SetTemplate(_selectedTemplate, _revision, value); Changed(); }
    }
    public bool HasMore => _hasMore;
    /// <summary>
    /// Calls the policy on every read, so authorization changes take effect without extra state.
    /// </summary>
    public bool CanEdit => !_busy && _pending is null && _authorization.Authorize(OperationalOperation.SendMessages).Allowed;
    public PreparedTemplateDelivery? PendingDelivery => _pending?.Template;
    public bool HasPendingAction => _pending is not null;
    public bool IsBusy => _busy;
    public string? Error => _error;
    public string? Status => _status;
    public string RevisionLabel => _revision is null ? "لم تحدد نسخة منشورة" : $"النسخة المنشورة: {_revision.RevisionNumber}";
    public string InputPreviewNotice => "هذه مدخلات القالب فقط؛ المستند أو PDF النهائي يُجهّز لدى Belritra بعد الحفظ.";


    public async Task InitializeAsync(CancellationToken ct)
    {
        if (!CanEdit) return;
        var authorization = _authorization.Authorize(OperationalOperation.SendMessages);
        if (!authorization.Allowed)
        {
            _error = authorization.UserMessage;
            Notify();
            return;
        }

        // Set before loading so that the operator's next template selection loads its revision
        // automatically.
        _automaticSelection = true;
        // Only an empty list is loaded; calling this again keeps the templates already shown.
        if (Templates.Count == 0)
            await LoadAsync(ct);

        if (AccountData is not null)
        {
            if (AccountData.Accounts.Count == 0)
                await AccountData.LoadAccountsAsync(false, ct);
            AccountData.EnableAutomaticPreparation();
        }
    }

    public async Task LoadAsync(CancellationToken ct)
    {
        if (!CanEdit) return;
        // Clearing SelectedTemplate also clears the revision, fields and outputs through
        // ClearRevision.
        Templates.Clear();
        _skip = 0;
        _hasMore = true;
        SelectedTemplate = null;
        await LoadMoreAsync(ct);
    }

    public async Task LoadMoreAsync(CancellationToken ct)
    {
        if (!CanEdit || !HasMore) return;
        var access = _accessGeneration;
        _busy = true; _error = null; Notify();
        try
        {
            // Pages hold 50 items. With TotalCount 120, pages of 50, 50 and 20 bring _skip to 120
            // and HasMore to false. An empty page also stops paging.
            var page = await _client.ListAsync(_skip, 50, ct);
            // Stale result: the list is left untouched, and finally still clears the busy flag.
            if (access != _accessGeneration) return;
            foreach (var item in page.Items)
                if (!Templates.Any(x => x.Id == item.Id)) Templates.Add(item);
            _skip += page.Items.Count;
            _hasMore = page.Items.Count > 0 && _skip < page.TotalCount;
        }
        catch (Exception ex) { _error = SafeError(ex); }
        finally { _busy = false; Notify(); }
    }

    public async Task SelectRevisionAsync(Guid templateId, Guid revisionId, CancellationToken ct)
    {
        if (!CanEdit) return;
        var access = _accessGeneration;
        // Cleared before validation so a failed selection leaves no revision, fields or outputs
        // behind.
        ClearRevision();
        _busy = true; _error = null; Notify();
        try
        {
            var item = Templates.SingleOrDefault(x => x.Id == templateId);
            // The template must be in the loaded list and active, and the requested revision must
            // be its current published one. Otherwise SafeError's default message is shown.
            if (item is null || !item.IsActive || item.PublishedRevisionId != revisionId) throw new InvalidOperationException();
            var revision = await _client.GetRevisionAsync(templateId, revisionId, ct);
            if (access != _accessGeneration) return;
            // An output is kept only if ValidateSelection accepts it. ArgumentException means that
            // output is unsupported, while any other exception aborts the whole selection.
            foreach (ProviderTemplateOutputType output in Enum.GetValues(typeof(ProviderTemplateOutputType)))
            {
                try
                {
                    TemplateVariablesInputValidator.ValidateSelection(item, revision, output);
                    Outputs.Add(output);
                }
                catch (ArgumentException)
                {
                }
            }
            if (Outputs.Count == 0) throw new InvalidOperationException();
            // The schema must be a JSON object, and each top-level property becomes one input
            // field. A parse failure lands in the catch and shows the default message.
            using var doc = JsonDocument.Parse(revision.VariablesSchemaJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidOperationException();
            foreach (var property in doc.RootElement.EnumerateObject())
                Fields.Add(new TemplateInputField(property.Name, property.Value));
            // Assigns the field directly, so the SelectedTemplate setter and its automatic reload
            // are not triggered. The first supported output becomes the default.
            _selectedTemplate = item; _revision = revision; _output = Outputs[0];
            AccountData?.SetTemplate(item, revision, _output);
            // The revision stays loaded, but BuildPreparedDelivery refuses it while any field is
            // unsupported.
            if (AccountData is null && Fields.Any(x => x.UnsupportedReason is not null))
                _error = "هذا المخطط يحتوي حقولًا لا يدعمها المحرر اليدوي؛ لا يمكن إرسالها أو تجاهلها.";
        }
        catch (Exception ex) { ClearRevision(); _error = SafeError(ex); }
        finally { _busy = false; Notify(); }
    }

    /// <summary>
    /// In account mode the prepared delivery must still match the current template id, revision id
    /// and output. In generic mode the included fields are serialized to a JSON object. Both paths
    /// end in ValidateAndFreeze.
    /// </summary>
    public PreparedTemplateDelivery BuildPreparedDelivery()
    {
        if (AccountData is not null)
        {
            var prepared = AccountData.Prepared;
            if (prepared is null || _selectedTemplate is null || _revision is null)
                throw new ManualTemplateDataException("حمّل بيانات الحساب قبل حفظ القالب في الصادر.");
            TemplateVariablesInputValidator.ValidateSelection(_selectedTemplate, _revision, Output);
            if (prepared.Delivery.TemplateId != _selectedTemplate.Id
                || prepared.Delivery.RevisionId != _revision.Id
                || prepared.Delivery.Output != Output)
                throw new ManualTemplateDataException("تغيّر اختيار القالب؛ أعد تحميل بيانات الحساب.");
            return TemplateVariablesInputValidator.ValidateAndFreeze(prepared.Delivery);
        }

        if (_revision is null || _selectedTemplate is null || Fields.Any(x => x.UnsupportedReason is not null))
            throw new InvalidOperationException("اختر قالبًا منشورًا بمخطط مدعوم.");
        TemplateVariablesInputValidator.ValidateSelection(_selectedTemplate, _revision, Output);
        var variables = new Dictionary<string, object?>();
        foreach (var field in Fields)
            if (field.Include)
                variables.Add(field.Name, field.ReadValue());
        return TemplateVariablesInputValidator.ValidateAndFreeze(new PreparedTemplateDelivery(
            _selectedTemplate.Id,
            _revision.Id,
            _revision.RevisionNumber,
            _selectedTemplate.Name,
            Output,
            JsonSerializer.Serialize(variables),
            _revision.VariablesSchemaJson,
            "manual-v1"));
    }

    public async Task<EnqueueManualCampaignResult?> QueueAsync(string sender, IReadOnlyList<ManualOutboundTarget> targets, string operatorName, CancellationToken ct)
    {
        // Returns null when busy, unauthorized or on any failure, and the result only after the
        // store accepts the campaign.
        if (_busy) return null;
        var authorization = _authorization.Authorize(OperationalOperation.SendMessages);
        if (!authorization.Allowed)
        {
            _error = authorization.UserMessage;
            Notify();
            return null;
        }
        _busy = true; _error = null; _status = null; Notify();
        try
        {
            // Only the first attempt builds a command. Retries reuse _pending unchanged, including
            // its Guid and inputs.
            if (_pending is null)
            {
                // Throwing here happens before _pending is set, so the error shown comes from
                // SafeError.
                if (!Guid.TryParse(sender, out var accountId) || accountId == Guid.Empty || targets.Count == 0)
                    throw new InvalidOperationException();
                var prepared = BuildPreparedDelivery();
                var notificationAccountId = AccountData?.Prepared?.NotificationAccountId;
                _pending = new(
                    Guid.NewGuid(),
                    "قالب يدوي",
                    operatorName,
                    sender,
                    null,
                    Array.AsReadOnly(targets.Select(x => notificationAccountId is null ? x : x with
                    {
                        NotificationAccountId = notificationAccountId,
                        WorkStamp = AccountData?.Prepared?.WorkStamp
                    }).ToArray()),
                    null,
                    prepared);
            }
            var result = await _queue.EnqueueManualCampaignAsync(_pending, ct);
            // Cleared only after the store returns, and the account data is invalidated without
            // preparing again.
            _pending = null;
            AccountData?.Invalidate(prepareAutomatically: false);
            _status = $"حُفظت {result.InsertedMessages} رسالة في الصادر، الحملة {result.OutboundCampaignId}. لم يُؤكد التسليم بعد.";
            return result;
        }
        catch (Application.Accounts.AccountDeletedException)
        {
            // Drops the pending command so editing unlocks and another account can be chosen.
            _pending = null;
            AccountData?.Invalidate(prepareAutomatically: false);
            _error = "تم حذف حساب العميل؛ لم تُحفظ رسالة جديدة. حدّث قائمة الحسابات واختر حسابًا متاحًا.";
            return null;
        }
        catch (Exception ex)
        {
            // A failure after _pending was built keeps the command and blocks editing, so the
            // message offers a retry or Abandon.
            _error = _pending is null ? SafeError(ex) : "لم يتأكد حفظ الحملة. أعد المحاولة بنفس المدخلات المحفوظة أو اختر التخلي عن المحاولة قبل التعديل.";
            return null;
        }
        finally { _busy = false; Notify(); }
    }

    public void Abandon()
    {
        // Ignored during an enqueue. Clearing _pending re-enables editing, and AccountData is
        // asked to prepare again automatically.
        if (_busy) return;
        _pending = null; _error = null; AccountData?.Invalidate(prepareAutomatically: true);
        _status = "تم التخلي عن إعادة المحاولة؛ تحقق من الصادر قبل إنشاء حملة أخرى، فقد تكون السابقة حُفظت.";
        Notify();
    }

    private void ClearRevision()
    {
        _revision = null;
        Fields.Clear();
        Outputs.Clear();
        _output = default;
        AccountData?.SetTemplate(null, null, default);
    }
    /// <summary>
    /// The 401 and 403 patterns must come before the general ProviderTemplateException arm. Only
    /// ManualTemplateDataException shows its own message; any other exception gets the generic
    /// input message.
    /// </summary>
    private static string SafeError(Exception ex) => ex switch
    {
        ManualTemplateDataException x => x.Message,
        Provider.Belritra.ProviderAuthenticationRequiredException => "يلزم تسجيل الدخول إلى خدمة الإرسال لعرض القوالب. سجّل الدخول ثم أعد المحاولة.",
        ProviderTemplateException { HttpStatusCode: 401 } => "تعذر التحقق من تسجيل دخولك إلى خدمة الإرسال. سجّل الدخول مجددًا ثم أعد المحاولة.",
        ProviderTemplateException { HttpStatusCode: 403 } => "لم تسمح خدمة الإرسال لحسابك بعرض القوالب. تواصل مع مسؤول الخدمة لمراجعة صلاحيات حسابك، ثم أعد المحاولة.",
        ProviderTemplateException => "تعذر قراءة القالب من Belritra. تحقق من الاتصال ثم أعد المحاولة.",
        _ => "القالب أو النسخة أو المخرج غير متاح، أو توجد مدخلات غير صالحة. راجع الحقول المطلوبة وأنواعها وحدودها."
    };
    private void Notify()
    {
        // Raises every listed property on each call, whatever changed, then refreshes all four
        // commands and AccountData.
        foreach (var name in new[] { nameof(CanEdit), nameof(IsBusy), nameof(HasPendingAction), nameof(HasMore), nameof(Error), nameof(Status), nameof(RevisionLabel), nameof(Output), nameof(SelectedTemplate) }) Changed(name);
        LoadCommand.RaiseCanExecuteChanged(); LoadMoreCommand.RaiseCanExecuteChanged(); SelectRevisionCommand.RaiseCanExecuteChanged(); AbandonCommand.RaiseCanExecuteChanged();
        AccountData?.Notify();
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
