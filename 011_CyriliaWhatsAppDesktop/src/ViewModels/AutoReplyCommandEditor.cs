/*
 * Holds the editable state of one auto-reply command (active flag, text reply and processing
 * notice) and saves it through the store, using a row version to detect concurrent edits.
 * SaveAsync validates the notice, sets IsSaving so the save command disables itself, and sends the
 * update with the current row version. On success it keeps the new row version for the next save
 * and bumps SavedVersion. On a conflict it blocks further saves from this instance, warns the user
 * and runs the reload callback. CreateDraft copies the current edits into a new editor that shares
 * the same dependencies.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Cyrilia.WhatsApp.Desktop.Services;
namespace Cyrilia.WhatsApp.Desktop.ViewModels;
public sealed class AutoReplyCommandEditor:INotifyPropertyChanged
{private readonly IAutoReplyManagementStore _store;private readonly IUserDialogService _dialogs;private readonly Func<Task> _reload;private readonly ILogger _logger;private readonly IOperationalAuthorizationPolicy _authorization;private bool _active;private bool _isSaving;private bool _conflicted;private string _text;private bool _noticeEnabled;private string _noticeText="تم استلام طلبك، جارٍ تجهيزه وسنرسل النتيجة عند اكتمال المعالجة.";private byte[] _rowVersion;private string? _message;
 /// <summary>
 /// The row version is copied so that later replacements never change the item's array. A missing
 /// logger or authorization policy falls back to a null logger and a permissive policy. The save
 /// command runs only when no save is in progress and no conflict has been recorded, and an
 /// authorization denial is passed to Deny.
 /// </summary>
 public AutoReplyCommandEditor(AutoReplyCommandManagementItem item,IAutoReplyManagementStore store,IUserDialogService dialogs,Func<Task> reload,ILogger?logger=null,IOperationalAuthorizationPolicy?authorization=null,TemplateProducerOption?deliverySource=null){Item=item;DeliverySource=deliverySource;_store=store;_dialogs=dialogs;_reload=reload;_logger=logger??NullLogger.Instance;_authorization=authorization??PermissiveOperationalAuthorizationPolicy.Instance;_active=item.IsActive;_text=item.TextReply;_noticeEnabled=item.ProcessingNoticeEnabled;_noticeText=item.ProcessingNoticeText;_rowVersion=item.RowVersion.ToArray();SaveCommand=new AsyncRelayCommand(SaveAsync,()=>!IsSaving&&!_conflicted,_authorization,OperationalOperation.ManageAutoReply,Deny);}
 public AutoReplyCommandManagementItem Item{get;}
 public TemplateProducerOption?DeliverySource{get;}
 public bool SupportsDocument=>DeliverySource is not null;
 /// <summary>
 /// AliasSummary joins only the active aliases, so it is empty when none are active.
 /// </summary>
 public string StateLabel=>IsActive?"مفعّل":"متوقف";public string AliasSummary=>string.Join("، ",Aliases.Where(x=>x.IsActive).Select(x=>x.AliasText));
 /// <summary>
 /// The draft starts from the current unsaved values with its own copy of the row version. Message,
 /// SavedVersion and any recorded conflict stay behind in this instance.
 /// </summary>
 public AutoReplyCommandEditor CreateDraft()=>new(Item with{IsActive=IsActive,TextReply=TextReply,ProcessingNoticeEnabled=ProcessingNoticeEnabled,ProcessingNoticeText=ProcessingNoticeText,RowVersion=_rowVersion.ToArray()},_store,_dialogs,_reload,_logger,_authorization,DeliverySource);
 public string ActionCode=>Item.ActionCode;public string ServiceName=>Item.ServiceName;
 public bool ProcessingNoticeEnabled{get=>_noticeEnabled;set{_noticeEnabled=value;OnPropertyChanged();}}
 public string ProcessingNoticeText{get=>_noticeText;set{_noticeText=value;OnPropertyChanged();}}
 public int? LegacyNumber=>Item.LegacyNumber;public IReadOnlyList<AutoReplyAliasManagementItem>Aliases=>Item.Aliases;
 /// <summary>
 /// StateLabel is derived from IsActive, so it is raised with it.
 /// </summary>
 public bool IsActive{get=>_active;set{_active=value;OnPropertyChanged();OnPropertyChanged(nameof(StateLabel));}}
 public string TextReply{get=>_text;set{_text=value;OnPropertyChanged();}}
 /// <summary>
 /// Raising CanExecuteChanged here makes the command check again whether it can run, both when a
 /// save starts and when it ends.
 /// </summary>
 public bool IsSaving{get=>_isSaving;private set{_isSaving=value;OnPropertyChanged(nameof(IsSaving));SaveCommand.RaiseCanExecuteChanged();}}
 public string? Message{get=>_message;private set{_message=value;OnPropertyChanged();}}
 public AsyncRelayCommand SaveCommand{get;}
 /// <summary>
 /// Starts at zero and goes up by one after each successful save.
 /// </summary>
 public long SavedVersion{get;private set;}
 /// <summary>
 /// A validation error returns before IsSaving is set, so the store is never called.
 /// ConfigureAwait(true) keeps the property updates that follow on the captured context.
 /// </summary>
 private async Task SaveAsync(){var validation=AutoReplyProcessingNotice.ValidationError(ProcessingNoticeEnabled,ProcessingNoticeText);if(validation is not null){Message=validation;return;}IsSaving=true;Message=null;try
{var result=await _store.UpdateCommandAsync(new UpdateAutoReplyCommandCommand(Item.AutoReplyCommandId,IsActive,TextReply,_rowVersion){ProcessingNoticeEnabled=ProcessingNoticeEnabled,ProcessingNoticeText=ProcessingNoticeText},default).ConfigureAwait(true);
 // After a conflict the flag is never cleared, and when the finally block resets IsSaving the
 // command stays disabled. A failed result keeps the old row version.
 if(result.ConcurrencyConflict){_conflicted=true;Message="تم تعديل الخدمة من جلسة أخرى. أغلق هذه النافذة وأعد فتح التعديل لقراءة أحدث البيانات.";_dialogs.ShowWarning("تعارض تعديل","تم تعديل الخدمة من جلسة أخرى. أغلق هذه النافذة وأعد فتح التعديل لقراءة أحدث البيانات.");await _reload().ConfigureAwait(true);return;}if(!result.Succeeded){Message="تعذر الحفظ.";return;}_rowVersion=result.NewRowVersion.ToArray();Message="تم الحفظ.";SavedVersion++;OnPropertyChanged(nameof(SavedVersion));}catch(Exception ex){Message=DesktopUiFailureReporter.Capture(_logger,ex,"AutoReply.SaveCommand","AUTO_REPLY_COMMAND_SAVE_FAILED","تعذر حفظ خدمة الرد الآلي.","أعد تحميل الخدمة ثم أعد المحاولة.").DisplayText;}finally{IsSaving=false;}}
 /// <summary>
 /// Shows the display text of the authorization-denied report as the message.
 /// </summary>
 private void Deny(OperationalAuthorizationDecision decision)=>Message=DesktopUiFailureReporter.AuthorizationDenied(_logger,OperationalOperation.ManageAutoReply,decision).DisplayText;
 public event PropertyChangedEventHandler? PropertyChanged;private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]string?name=null)=>PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));}
