/*
 * Keeps editable copies of local group and group-member settings beside a snapshot of their last
 * saved values, so the screen can tell unsaved edits from stored ones. GroupRowEditor only records
 * edits: whoever saves the group calls Accept with the new row version, which makes the current
 * values the baseline, or calls Revert to restore it. GroupMemberEditor saves itself through the
 * store's UpdateMemberAsync, passing the row version it holds so a change made elsewhere is
 * reported as a concurrency conflict. On a conflict it restores the saved toggle, warns, and runs
 * the reload delegate it was given.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Application.Groups;
using Cyrilia.WhatsApp.Desktop.Services;
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;


namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public sealed class GroupRowEditor : INotifyPropertyChanged
{
    /// <summary>
    /// Baseline values from construction or the last Accept, which IsDirty and Revert compare
    /// against.
    /// </summary>
    private string _savedName;
    private bool _savedEnabled;
    private byte _savedPolicy;

    private string _name;
    private bool _enabled;
    private byte _policy;
    private byte[] _rowVersion;
    private int _memberCount;

    public GroupRowEditor(WhatsAppGroupManagementItem item)
    {
        WhatsAppGroupId = item.WhatsAppGroupId;
        ProviderGroupId = item.ProviderGroupId;
        _name = item.GroupName;
        _enabled = item.IsEnabled;
        _policy = item.AutoReplyPolicy;
        _savedName = _name;
        _savedEnabled = _enabled;
        _savedPolicy = _policy;
        // The collection expression builds a new array, so later changes to the item's array do
        // not alter the version this editor sends.
        _rowVersion = [.. item.RowVersion];
        LinkedAccountCount = item.LinkedAccountCount;
        _memberCount = item.MemberCount;
    }

    public long WhatsAppGroupId { get; }

    /// <summary>
    /// Tracks unsaved name/enabled/policy edits.
    /// </summary>
    public bool IsDirty =>
        _name != _savedName ||
        _enabled != _savedEnabled ||
        _policy != _savedPolicy;

    /// <summary>
    /// Last committed toggle state.
    /// </summary>
    internal bool SavedIsEnabled => _savedEnabled;

    /// <summary>
    /// Reverts this row's unsaved edits back to the last committed values
    /// without touching the database.
    /// </summary>
    public void Revert()
    {
        // Assigning through the properties, not the fields, raises change notifications so bound
        // controls show the restored values.
        GroupName = _savedName;
        IsEnabled = _savedEnabled;
        AutoReplyPolicy = _savedPolicy;
    }
    public string ProviderGroupId { get; }
    public int LinkedAccountCount { get; private set; }
    internal void UpdateLinkedAccountCount(int count)
    {
        LinkedAccountCount = count;
        OnPropertyChanged(nameof(LinkedAccountCount));
    }
    public int MemberCount => _memberCount;

    public void UpdateMemberCount(int count)
    {
        _memberCount = count;
        OnPropertyChanged(nameof(MemberCount));
    }
    public byte[] RowVersion => _rowVersion;

    public string GroupName
    {
        get => _name;
        // A null name is stored as an empty string, so setting null when the saved name is empty
        // does not make the row dirty.
        set { _name = value ?? ""; OnPropertyChanged(nameof(GroupName)); }
    }

    public bool IsEnabled
    {
        get => _enabled;
        set { _enabled = value; OnPropertyChanged(nameof(IsEnabled)); }
    }

    public byte AutoReplyPolicy
    {
        get => _policy;
        set { _policy = value; OnPropertyChanged(nameof(AutoReplyPolicy)); }
    }

    /// <summary>
    /// Adopts the row version returned by a successful save and makes the current edits the new
    /// baseline, so IsDirty becomes false until the next edit.
    /// </summary>
    public void Accept(byte[] rowVersion)
    {
        _rowVersion = [.. rowVersion];
        _savedName = _name;
        _savedEnabled = _enabled;
        _savedPolicy = _policy;
        OnPropertyChanged(nameof(IsDirty));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class GroupMemberEditor : INotifyPropertyChanged
{
    private readonly IGroupManagementStore _store;
    private readonly IUserDialogService _dialogs;
    private readonly Func<Task> _reload;
    private readonly ILogger _logger;
    private readonly IOperationalAuthorizationPolicy _authorization;

    private bool _enabled;
    private bool _isSaving;
    private byte[] _rowVersion;
    private string? _message;
    private bool _savedEnabled;

    public GroupMemberEditor(GroupAutoReplyMemberItem item, IGroupManagementStore store,
        IUserDialogService dialogs, Func<Task> reload, ILogger? logger = null,
        IOperationalAuthorizationPolicy? authorization = null)
    {
        // Only the enabled flag is editable; the phone values and the id are fixed for this
        // editor's lifetime.
        GroupAutoReplyMemberId = item.GroupAutoReplyMemberId;
        OriginalPhone = item.OriginalPhone;
        NormalizedPhone = item.NormalizedPhone;
        _enabled = item.IsEnabled;
        _savedEnabled = _enabled;
        _rowVersion = [.. item.RowVersion];
        _store = store;
        _dialogs = dialogs;
        _reload = reload;
        // With no logger or policy supplied, logging goes nowhere and the permissive policy is
        // used for the ManageGroups check.
        _logger = logger ?? NullLogger.Instance;
        _authorization = authorization ?? PermissiveOperationalAuthorizationPolicy.Instance;
        // The command can run only while no save is in progress; Deny is the callback it is given
        // for a refused ManageGroups check.
        SaveCommand = new AsyncRelayCommand(
            SaveAsync,
            () => !IsSaving,
            _authorization,
            OperationalOperation.ManageGroups,
            Deny);
    }

    public long GroupAutoReplyMemberId { get; }

    /// <summary>
    /// Tracks unsaved member-toggle edits.
    /// </summary>
    public bool IsDirty => _enabled != _savedEnabled;

    /// <summary>
    /// Reverts this member's unsaved toggle back to the last committed value
    /// without touching the database.
    /// </summary>
    public void Revert() => IsEnabled = _savedEnabled;
    public string OriginalPhone { get; }
    public string NormalizedPhone { get; }
    public byte[] RowVersion => _rowVersion;

    public bool IsEnabled
    {
        get => _enabled;
        set { _enabled = value; OnPropertyChanged(nameof(IsEnabled)); }
    }

    public bool IsSaving
    {
        get => _isSaving;
        // Raising RaiseCanExecuteChanged here makes the command disable during a save and enable
        // again in the finally block.
        private set { _isSaving = value; OnPropertyChanged(nameof(IsSaving)); SaveCommand.RaiseCanExecuteChanged(); }
    }

    public string? Message
    {
        get => _message;
        private set { _message = value; OnPropertyChanged(nameof(Message)); }
    }

    public AsyncRelayCommand SaveCommand { get; }

    private async Task SaveAsync()
    {
        // Clearing the message first stops an earlier success or error text from showing during
        // the new attempt.
        IsSaving = true;
        Message = null;
        try
        {
            // ConfigureAwait(true) resumes on the calling context, so property changes after the
            // await are raised there.
            var result = await _store.UpdateMemberAsync(new UpdateGroupMemberCommand(
                GroupAutoReplyMemberId, IsEnabled, _rowVersion), CancellationToken.None).ConfigureAwait(true);
            if (result.ConcurrencyConflict)
            {
                // Revert restores the last saved toggle before the reload delegate fetches fresh
                // rows.
                Revert();
                Message = "تم تعديل العضو من جلسة أخرى. أُعيد تحميل أحدث البيانات.";
                _dialogs.ShowWarning("تعارض تعديل", "تم تعديل العضو من جلسة أخرى. أُعيد تحميل أحدث البيانات.");
                await _reload().ConfigureAwait(true);
                return;
            }
            if (!result.Succeeded)
            {
                Message = "تعذر الحفظ.";
                return;
            }
            // The new row version is required for the next save; the saved flag moves to the
            // current value so IsDirty reads false.
            _rowVersion = [.. result.NewRowVersion!];
            _savedEnabled = _enabled;
            OnPropertyChanged(nameof(IsDirty));
            Message = "تم الحفظ.";
        }
        catch (Exception exception)
        {
            // Any exception is logged through the reporter under the operation name and failure
            // code, and only its display text reaches the user.
            Message = DesktopUiFailureReporter.Capture(
                _logger,
                exception,
                "Groups.SaveMember",
                "GROUP_MEMBER_SAVE_FAILED",
                ReplacementText.AllowSaveFailed,
                "أعد تحميل الأعضاء ثم أعد المحاولة.").DisplayText;
        }
        finally
        {
            // Runs on every path, including the early returns, so the command never stays
            // disabled.
            IsSaving = false;
        }
    }

    private void Deny(OperationalAuthorizationDecision decision)
        => Message = DesktopUiFailureReporter.AuthorizationDenied(
            _logger,
            OperationalOperation.ManageGroups,
            decision).DisplayText;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
