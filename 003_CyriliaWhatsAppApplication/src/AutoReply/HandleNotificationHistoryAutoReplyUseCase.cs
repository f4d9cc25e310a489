/*
 * Answers a claimed notification-history auto-reply request with a rendered PNG document, a
 * template-based delivery or a fixed text reply, each completed through the request queue store.
 * ExecuteAsync resolves the account, checks that a template binding or the provider's file feature
 * allows a document, then derives the period, history type and item cap, loads the snapshot and
 * picks template delivery or local rendering. ResolvePeriod and Caption share the end-exclusive
 * period rule, and CompleteTextAsync ends every early exit.
 */
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.AutoReply;
using Cyrilia.WhatsApp.Provider.Abstractions;
using System.Globalization;
using System.Text;
namespace Cyrilia.WhatsApp.Application.AutoReply;
public sealed class HandleNotificationHistoryAutoReplyUseCase
{
    /// <summary>
    /// Only these action codes are accepted; matching is ordinal, so case must match exactly.
    /// </summary>
    private static readonly HashSet<string> Actions = new(StringComparer.Ordinal){"Notifications.Outgoing.Today","Notifications.Incoming.Today","Notifications.DailyEntries.Today","Notifications.Outgoing.Month","Notifications.Incoming.Month","Notifications.DailyEntries.Month","Notifications.Outgoing.SpecificMonth","Report.Outgoing.SpecificMonth"};
    private AutoReplyAccountSelectionService accountSelection; private INotificationHistoryReportSource history; private VersionedDocumentRenderer renderer; private IProviderFeatureSource providerFeatures; private IProductSettingReader settings; private IAutoReplyRequestQueueStore queueStore; private TemplateDeliveryBindingResolver? bindings;
    public HandleNotificationHistoryAutoReplyUseCase(AutoReplyAccountSelectionService accountSelection, INotificationHistoryReportSource history, VersionedDocumentRenderer renderer, IProviderFeatureSource providerFeatures, IProductSettingReader settings, IAutoReplyRequestQueueStore queueStore, TemplateDeliveryBindingResolver? bindings = null){this.accountSelection=accountSelection;this.history=history;this.renderer=renderer;this.providerFeatures=providerFeatures;this.settings=settings;this.queueStore=queueStore;this.bindings=bindings;}

    public async Task<StatementAutoReplyHandleResult> ExecuteAsync(ClaimedAutoReplyRequest request, BusinessDate businessDate, CancellationToken cancellationToken)
    {
        if (!Actions.Contains(request.ActionCode)) throw new InvalidOperationException("Notification-history handler received an unsupported action.");
        var selection = await accountSelection.ResolveAsync(request, businessDate.Year, cancellationToken).ConfigureAwait(false);
        // An error text from account selection is checked before a missing account; both end the
        // request with a text reply.
        if (selection.ErrorResponseText is not null) return await CompleteTextAsync(request, selection.ErrorResponseText, cancellationToken).ConfigureAwait(false);
        if (selection.Account is null) return await CompleteTextAsync(request,"تعذر تحديد حساب صالح للخدمة.",cancellationToken).ConfigureAwait(false);
        // The request is rebound with the selected account id so every later completion call
        // carries it.
        request = request with { NotificationAccountId = selection.Account.NotificationAccountId };
        // With no resolver injected, binding stays null and the flow falls back to local
        // rendering.
        TemplateDeliveryBinding? binding = bindings is null ? null : (await bindings.ResolveAsync(new TemplateProducerKey(TemplateProducerKind.AutoReplyCommand, request.AutoReplyCommandId),ManualTemplateDocumentKind.NotificationLog,cancellationToken).ConfigureAwait(false)).Binding;
        bool templateDocument = binding is not null && binding.Method==DocumentDeliveryMethod.BelritraTemplate;
        // Template delivery skips the provider check; otherwise the provider must report the "Send
        // Files" feature before any file is produced.
        bool canDirect = templateDocument || await providerFeatures.HasFeatureAsync("Send Files", cancellationToken).ConfigureAwait(false);
        if (!canDirect) return await CompleteTextAsync(request,"خدمة إرسال الملفات غير متاحة ضمن اشتراك مزود الخدمة الحالي.",cancellationToken).ConfigureAwait(false);
        var (start,end)=ResolvePeriod(request.ActionCode,selection.Arguments,businessDate);
        // Daily-entry actions map to DailyEntry, incoming ones to TransferDisbursed, and every
        // other action, including Report.Outgoing.SpecificMonth, to TransferOutgoing.
        string type=request.ActionCode.Contains("DailyEntries",StringComparison.Ordinal)?"DailyEntry":request.ActionCode.Contains("Incoming",StringComparison.Ordinal)?"TransferDisbursed":"TransferOutgoing";
        // The configured cap, default 100, is clamped to 1..500: a setting of 0 gives 1 and 1000
        // gives 500.
        int max=Math.Max(1,Math.Min(await settings.GetInt32Async("AutoReply.HistoryMaxItems",100,cancellationToken).ConfigureAwait(false),500));
        NotificationHistorySnapshot snapshot=await history.LoadAsync(selection.Account.NotificationAccountId,type,start,end,max,cancellationToken).ConfigureAwait(false);
        if (snapshot.Items.Count==0) return await CompleteTextAsync(request,"لا توجد إشعارات محفوظة للحساب خلال الفترة المحددة.",cancellationToken).ConfigureAwait(false);
        string caption=Caption(request.ActionCode,start,end);
        if (templateDocument) return await AutomaticTemplateDelivery.CompleteAsync(queueStore,request,CyriliaTemplatePayloadMapper.History(binding!, long.Parse(selection.Account.ExchangeAccountId, CultureInfo.InvariantCulture), selection.Account.AccountName ?? "", selection.Account.AccountNumber, snapshot, type,start,end),caption,cancellationToken).ConfigureAwait(false);
        StructuredDocument doc=NotificationHistoryDocumentBuilder.Build(snapshot,selection.Account,caption,start,end);
        // Height grows by 64 per item from 1050, floored at 1527 and capped at 8192; 10 items give
        // 1690, while 200 items would give 13850 and are cut to 8192.
        int renderHeight=Math.Min(8192,Math.Max(1527,1050+(snapshot.Items.Count*64)));
        // The monthly outgoing report uses its own template key; all other actions share the
        // notification-history template.
        var rendered=await renderer.RenderAsync(request.ActionCode=="Report.Outgoing.SpecificMonth"?"AutoReply.Report.OutgoingMonth":"AutoReply.NotificationHistory",doc,new DocumentRenderOptions(RenderOutputFormat.Png,1080,renderHeight,"Thmanyah",38,28,24,54,12,false),new Dictionary<string,string>(StringComparer.Ordinal){["CompanyName"]=string.Empty,["BusinessDate"]=businessDate.ToString("dd-MM-yyyy",CultureInfo.InvariantCulture),["AccountName"]=selection.Account.AccountName??string.Empty,["AccountNumber"]=selection.Account.AccountNumber??string.Empty,["Caption"]=caption},cancellationToken).ConfigureAwait(false);
        // The file name is the sanitized caption plus the renderer's extension, and the SHA-256 of
        // the rendered bytes travels with them.
        var response=new AutoReplyDocumentResponse(caption,rendered.DocumentTemplateVersionId,SanitizeFileName(caption)+rendered.Rendered.FileExtension,rendered.Rendered.ContentType,(byte)rendered.Rendered.Format,rendered.Rendered.Bytes,CryptoCompat.Sha256(rendered.Rendered.Bytes));
        // The key depends only on request id and action, and its Document segment keeps it
        // distinct from the text-reply key built in CompleteTextAsync.
        byte[] key=CryptoCompat.Sha256(Encoding.UTF8.GetBytes($"AutoReply|{request.AutoReplyRequestId}|{request.ActionCode}|Document|1"));
        return new(await queueStore.CompleteWithDocumentResponseAsync(request,response,key,cancellationToken).ConfigureAwait(false),caption,true);
    }
    private static (DateTime,DateTime) ResolvePeriod(string action,AutoReplyBusinessArguments args,BusinessDate date)
    {
        // Today periods run from midnight UTC of the business date to the next midnight, end
        // exclusive.
        if(action.EndsWith(".Today",StringComparison.Ordinal)){var d=date.ToDateTime(TimeOfDay.MinValue,DateTimeKind.Utc);return(d,d.AddDays(1));}
        // Month periods take the business date's year; SpecificMonth throws without a month
        // argument. March gives 01-03 to 01-04, end exclusive.
        int month=action.EndsWith(".SpecificMonth",StringComparison.Ordinal)?args.Month??throw new InvalidOperationException("Specific month is required."):date.Month;var s=new DateTime(date.Year,month,1,0,0,0,DateTimeKind.Utc);return(s,s.AddMonths(1));
    }
    /// <summary>
    /// The shown end date is one day before the exclusive end, so a March period is captioned with
    /// 31-03 as its last day.
    /// </summary>
    private static string Caption(string action,DateTime start,DateTime end)=>$"{(action.StartsWith("Report.",StringComparison.Ordinal)?"تقرير":"إشعارات")} {(action.Contains("DailyEntries",StringComparison.Ordinal)?"قيود اليومية":action.Contains("Incoming",StringComparison.Ordinal)?"استلام الحوالات":"إرسال الحوالات")} من {start:dd-MM-yyyy} إلى {end.AddDays(-1):dd-MM-yyyy}";
    private async Task<StatementAutoReplyHandleResult> CompleteTextAsync(ClaimedAutoReplyRequest request,string text,CancellationToken cancellationToken)
        => new(await queueStore.CompleteWithTextResponseAsync(request,text,CryptoCompat.Sha256(Encoding.UTF8.GetBytes($"AutoReply|{request.AutoReplyRequestId}|{request.ActionCode}|Response|1")),cancellationToken).ConfigureAwait(false),text,false);
    /// <summary>
    /// Each character the platform reports as invalid in file names becomes an underscore, then
    /// surrounding whitespace is trimmed.
    /// </summary>
    private static string SanitizeFileName(string value){char[] invalid=Path.GetInvalidFileNameChars();return new string(value.Select(ch=>invalid.Contains(ch)?'_':ch).ToArray()).Trim();}
}
