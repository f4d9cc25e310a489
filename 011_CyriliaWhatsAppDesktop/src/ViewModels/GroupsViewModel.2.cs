/*
 * Defines the bindable row objects for a groups screen. ProviderGroupRow wraps a group reported by
 * the provider, or a locally stored group through FromCache, and can later take a participant
 * count and a local configuration, raising change notifications for its derived labels.
 * GroupRowEditor holds the editable local settings of a stored group, with a private copy of its
 * row version. GroupMemberEditor saves one member's enabled flag through the store and passes its
 * row version for concurrency checking. On a conflict it warns the user and runs the reload
 * callback it was given.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Groups;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Cyrilia.WhatsApp.Desktop.Services;
using Cyrilia.WhatsApp.Provider.Abstractions;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
namespace Cyrilia.WhatsApp.Desktop.ViewModels;
public sealed class ProviderGroupRow : INotifyPropertyChanged
{
    private int _participantCount;
    private GroupRowEditor? _configuration;
    /// <summary>
    /// When isCached is true, CanReceive is set to null whatever the group reports, so cached rows
    /// always show the "unknown" receive label.
    /// </summary>
    public ProviderGroupRow(ProviderGroup group, GroupRowEditor? configuration, bool isCached = false)
    {
        Id = group.Id; Name = group.Name; CanReceive = isCached ? null : group.CanReceive; IsReadOnly = group.IsReadOnly; IsLocked = group.IsLocked; IsAnnounce = group.IsAnnounce;
        _participantCount = group.ParticipantCount; _configuration = configuration; IsCached = isCached;
    }
    public string Id { get; } public string Name { get; } public bool? CanReceive { get; } public bool? IsReadOnly { get; }
    public bool? IsLocked { get; } public bool? IsAnnounce { get; } public bool IsCached { get; }
    /// <summary>
    /// Only the setter raises a notification, and only for ParticipantCount; ApplyDetails is the
    /// sole public way to change it.
    /// </summary>
    public int ParticipantCount { get=>_participantCount; private set{_participantCount=value;OnPropertyChanged();} }
    public bool IsConfigured => _configuration is not null;
    /// <summary>
    /// This is a three-state label: true, false and null each map to their own text.
    /// </summary>
    public string ReceiveLabel => CanReceive is true ? "متاحة للإرسال" : CanReceive is false ? "للقراءة فقط" : "غير معروف محليًا";
    public string ConfigurationLabel => IsConfigured ? "مهيأة محليًا" : "غير مهيأة";
    /// <summary>
    /// A null IsAnnounce, which every cached row has, falls through to the ordinary group label.
    /// </summary>
    public string TypeLabel => IsAnnounce==true ? "إعلانات" : "مجموعة";
    public string SourceLabel => IsCached ? "محفوظة محليًا" : "Belritra مباشر";
    /// <summary>
    /// Builds a placeholder group with null flags and a participant count of 0. The true passed for
    /// CanReceive is discarded because isCached is true. Passing the same editor as configuration
    /// makes IsConfigured true.
    /// </summary>
    public static ProviderGroupRow FromCache(GroupRowEditor group)
        => new(new ProviderGroup(group.ProviderGroupId, group.GroupName, true, null, null, null, 0), group, true);
    public void ApplyDetails(ProviderGroup group) => ParticipantCount = group.ParticipantCount;
    /// <summary>
    /// IsConfigured and ConfigurationLabel are computed properties, so their notifications must be
    /// raised here by hand.
    /// </summary>
    public void AttachConfiguration(GroupRowEditor configuration) { _configuration=configuration; OnPropertyChanged(nameof(IsConfigured)); OnPropertyChanged(nameof(ConfigurationLabel)); }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name=null)=>PropertyChanged?.Invoke(this,new(name));
}
public sealed record GroupPolicyOption(byte Value,string Label);
public sealed record ProviderGroupFilterOption(string Key,string Label);
public sealed class GroupRowEditor:INotifyPropertyChanged
{
    private string _name; private bool _enabled; private byte _policy; private byte[] _rowVersion; private int _memberCount;
    public GroupRowEditor(WhatsAppGroupManagementItem item)
    {
        WhatsAppGroupId=item.WhatsAppGroupId;ProviderGroupId=item.ProviderGroupId;_name=item.GroupName;_enabled=item.IsEnabled;_policy=item.AutoReplyPolicy;
        // ToArray gives the editor its own array, so later changes to the item's array do not
        // reach it.
        _rowVersion=item.RowVersion.ToArray();LinkedAccountCount=item.LinkedAccountCount;_memberCount=item.MemberCount;
    }
    public long WhatsAppGroupId{get;} public string ProviderGroupId{get;} public int LinkedAccountCount{get;} public int MemberCount => _memberCount;
    /// <summary>
    /// MemberCount has no setter, so this is the only way to change it and raise its notification.
    /// </summary>
    public void UpdateMemberCount(int count){_memberCount=count;OnPropertyChanged(nameof(MemberCount));}
    public byte[] RowVersion=>_rowVersion;
    /// <summary>
    /// An assigned null is stored as an empty string.
    /// </summary>
    public string GroupName{get=>_name;set{_name=value??"";OnPropertyChanged();}}
    public bool IsEnabled{get=>_enabled;set{_enabled=value;OnPropertyChanged();}}
    public byte AutoReplyPolicy{get=>_policy;set{_policy=value;OnPropertyChanged();}}
    /// <summary>
    /// Stores a copy of the version returned by a save. No notification is raised.
    /// </summary>
    public void Accept(byte[] rowVersion)=>_rowVersion=rowVersion.ToArray();
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name=null)=>PropertyChanged?.Invoke(this,new(name));
}
public sealed class GroupMemberEditor:INotifyPropertyChanged
{
    private readonly IGroupManagementStore _store;private readonly IUserDialogService _dialogs;private readonly Func<Task> _reload;private readonly ILogger _logger;private readonly IOperationalAuthorizationPolicy _authorization;
    private bool _enabled;private bool _isSaving;private byte[] _rowVersion;private string? _message;
    public GroupMemberEditor(GroupAutoReplyMemberItem item,IGroupManagementStore store,IUserDialogService dialogs,Func<Task> reload,ILogger? logger=null,IOperationalAuthorizationPolicy? authorization=null)
    {
        GroupAutoReplyMemberId=item.GroupAutoReplyMemberId;OriginalPhone=item.OriginalPhone;NormalizedPhone=item.NormalizedPhone;_enabled=item.IsEnabled;_rowVersion=item.RowVersion.ToArray();
        _store=store;_dialogs=dialogs;_reload=reload;_logger=logger??Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        _authorization=authorization??PermissiveOperationalAuthorizationPolicy.Instance;
        // The command can run only while no save is in progress. It is checked against
        // ChangeGroupMembershipPolicy, and Deny is the callback for a refused decision.
        SaveCommand=new AsyncRelayCommand(SaveAsync,()=>!IsSaving,_authorization,OperationalOperation.ChangeGroupMembershipPolicy,Deny);
    }
    public long GroupAutoReplyMemberId{get;} public string OriginalPhone{get;} public string NormalizedPhone{get;} public byte[] RowVersion=>_rowVersion;
    /// <summary>
    /// Raising CanExecuteChanged here disables the save command for the whole save and re-enables
    /// it in the finally block.
    /// </summary>
    public bool IsEnabled{get=>_enabled;set{_enabled=value;OnPropertyChanged();}} public bool IsSaving{get=>_isSaving;private set{_isSaving=value;OnPropertyChanged();SaveCommand.RaiseCanExecuteChanged();}}
    public string? Message{get=>_message;private set{_message=value;OnPropertyChanged();}} public AsyncRelayCommand SaveCommand{get;}
    private async Task SaveAsync()
    {
        IsSaving=true;Message=null;
        // ConfigureAwait(true) resumes on the captured context, so the property setters that
        // follow run there.
        try{var result=await _store.UpdateMemberAsync(new UpdateGroupMemberCommand(GroupAutoReplyMemberId,IsEnabled,_rowVersion)).ConfigureAwait(true);
            // On a conflict the stored row version is left as it is. The reload callback is
            // expected to replace this editor with fresh data. IsSaving is still cleared by the
            // finally block.
            if(result.ConcurrencyConflict){Message="تم تعديل العضو من جلسة أخرى. أُعيد تحميل أحدث البيانات.";_dialogs.ShowWarning("تعارض تعديل",Message);await _reload().ConfigureAwait(true);return;}
            // A plain failure keeps the old row version, so a retry sends the same version.
            if(!result.Succeeded){Message="تعذر الحفظ.";return;}
            // Only a successful save advances the row version used by the next save.
            _rowVersion=result.NewRowVersion.ToArray();Message="تم الحفظ.";}
        catch(Exception ex){Message=DesktopUiFailureReporter.Capture(_logger,ex,"Groups.SaveMember","GROUP_MEMBER_SAVE_FAILED","تعذر حفظ العضو.","أعد تحميل الأعضاء ثم أعد المحاولة.").DisplayText;}
        finally{IsSaving=false;}
    }
    /// <summary>
    /// A refused authorization shows its reason in Message instead of saving.
    /// </summary>
    private void Deny(OperationalAuthorizationDecision decision)
        => Message = DesktopUiFailureReporter.AuthorizationDenied(_logger, OperationalOperation.ChangeGroupMembershipPolicy, decision).DisplayText;
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name=null)=>PropertyChanged?.Invoke(this,new(name));
}
