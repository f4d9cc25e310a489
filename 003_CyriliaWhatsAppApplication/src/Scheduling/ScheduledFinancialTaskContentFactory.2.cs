/*
 * Builds the outgoing content for a claimed scheduled financial job. The result is either a
 * caption with a text body, a caption with a rendered file, or a prepared template payload.
 * BuildAsync first resolves an optional template delivery binding and then branches on the task
 * kind. Exchange rates need no account target. Every other kind needs both account ids and a
 * compatible exchange schema, whose probe result is passed to each reader. File-producing paths
 * demand the provider's "Send Files" feature unless the binding uses BelritraTemplate delivery,
 * and render through RenderAsync, which applies a designer template when one exists for the report
 * code.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Provider.Abstractions;
using System.Globalization;
using System.Linq;

namespace Cyrilia.WhatsApp.Application.Scheduling;

/// <summary>
/// When bindings is not supplied, no binding is ever resolved, so every task falls back to local
/// rendering or plain text.
/// </summary>
public sealed class ScheduledFinancialTaskContentFactory(IExchangeSchemaProbe schemaProbe, IAccountBalanceSourceReader balanceReader, IAccountStatementSourceReader statementReader, IPublishedExchangeRateStore exchangeRates, IProductSettingReader settings, IProviderFeatureSource providerFeatures, IScheduledOperationalReportSource operationalReports, IDocumentTemplateResolver documentTemplates, IDocumentRenderer renderer, Messaging.TemplateDeliveryBindingResolver? bindings = null) : IScheduledTaskContentFactory
{
    public async Task<ScheduledTaskContent> BuildAsync(ClaimedScheduledExecution execution, ScheduledTaskTarget target, CancellationToken ct)
    {
        // manual is null for task kinds without an automatic template type; a binding is looked up
        // only when both it and the resolver exist, keyed by the scheduled-job producer and this
        // job's id.
        var manual = Messaging.AutomaticTemplateDelivery.ScheduledType(execution.Job.Task);
        var binding = manual is null || bindings is null ? null : (await bindings.ResolveAsync(new(Messaging.TemplateProducerKind.ScheduledJob, execution.Job.ScheduledJobId), manual.Value, ct).ConfigureAwait(false)).Binding;
        // remote is false when there is no binding, so a missing binding always means local
        // output.
        var remote = binding?.Method == Messaging.DocumentDeliveryMethod.BelritraTemplate;
        // Exchange rates are handled before the target check because that path uses neither
        // account id nor the schema probe.
        if (execution.Job.Task == ScheduledTaskKind.ExchangeRates)
            return await BuildExchangeRatesAsync(execution, binding, ct).ConfigureAwait(false);
        if (target.NotificationAccountId is not { } notificationAccountId || target.ExchangeAccountId is not { } exchangeAccountId)
            throw new InvalidOperationException("This scheduled financial task requires a mapped account target.");
        var compatibility = await schemaProbe.ProbeAsync(ct).ConfigureAwait(false);
        if (!compatibility.IsCompatible || compatibility.SchemaFlavor is null)
            throw new InvalidOperationException("Exchange schema compatibility check failed for scheduled task.");
        switch (execution.Job.Task)
        {
            case ScheduledTaskKind.BalanceConfirmation:
                // The file capability check applies only to local rendering, since a remote
                // template sends no attachment from here.
                if (!remote) await RequireFilesAsync(ct).ConfigureAwait(false);
                var balance = await balanceReader.ReadAsync(compatibility, exchangeAccountId, execution.BusinessDate, false, ct).ConfigureAwait(false);
                // An empty balance yields null rather than an empty document.
                if (balance.Lines.Count == 0) return null;
                var note = await settings.GetStringAsync("Documents.BalanceConfirmationMessage", ct).ConfigureAwait(false);
                // remote implies the binding was resolved, which is what the null-forgiving
                // operator relies on.
                if (remote) return Remote(execution, Messaging.CyriliaTemplatePayloadMapper.Balance(binding!, balance, note), $"مصادقة رصيد حتى {execution.BusinessDate:dd-MM-yyyy}");
                var company = await settings.GetStringAsync("Company.DisplayName", ct).ConfigureAwait(false);
                // The company name is read only on the local path, where the document builder
                // needs it.
                return await RenderAsync(AutoReply.BalanceConfirmationDocumentBuilder.Build(balance, note, company), Caption(execution, $"مصادقة رصيد حتى {execution.BusinessDate:dd-MM-yyyy}"), "balance-confirmation", RenderOutputFormat.Pdf, "Scheduler.BalanceConfirmation", execution, target, ct).ConfigureAwait(false);
            case ScheduledTaskKind.PaymentRequest:
                var payment = await balanceReader.ReadAsync(compatibility, exchangeAccountId, execution.BusinessDate, false, ct).ConfigureAwait(false);
                // Only debit lines are kept: lines of -50 and 20 leave just -50. This kind is
                // text-only, so no file capability is checked.
                payment = payment with { Lines = [.. payment.Lines.Where(x => x.Amount < 0)] };
                return payment.Lines.Count == 0 ? null : new(Caption(execution, "طلب سداد") + Environment.NewLine + AutoReply.AccountBalanceTextFormatter.Format(payment), null);
            case ScheduledTaskKind.DetailedEndOfDayStatement:
                // The end-of-day statement covers a single day, with the business date as both
                // start and end.
                return await BuildDetailedAsync(execution, compatibility, exchangeAccountId, execution.BusinessDate, execution.BusinessDate, false, binding, ct).ConfigureAwait(false);
            case ScheduledTaskKind.DailyDocumentsPdf:
                if (!remote) await RequireFilesAsync(ct).ConfigureAwait(false);
                var daily = await operationalReports.LoadDailyDocumentsAsync(notificationAccountId, execution.BusinessDate, ct).ConfigureAwait(false);
                if (daily.Count == 0) return null;
                if (remote) return Remote(execution, Messaging.CyriliaTemplatePayloadMapper.Daily(binding!, exchangeAccountId, target.AccountName, target.AccountNumber, execution.BusinessDate, daily), "مستندات اليوم");
                // Each event becomes a three-column row; the creation time is converted from UTC
                // to the server's local time and formatted with the invariant culture.
                var rows = daily.Select(x => (IReadOnlyList<string>)[x.EventType, x.SourcePrimaryId, x.CreatedUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture)]).ToArray();
                // The document has no key-value entries and a single table whose three headers
                // match the row order above.
                var document = new StructuredDocument("مستندات اليوم", execution.BusinessDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture), [], [new DocumentTable(["العملية", "المرجع", "الوقت"], rows)], "المصدر: BusinessEvent/Snapshot غير القابل للتغيير.");
                return await RenderAsync(document, Caption(execution, "مستندات اليوم"), "daily-documents", RenderOutputFormat.Pdf, "Scheduler.DailyDocuments", execution, target, ct).ConfigureAwait(false);
            case ScheduledTaskKind.DetailedStatement:
            case ScheduledTaskKind.DetailedMovedAccounts:
                // The reporting window comes from the job's recurrence, not from the task kind.
                var period = ResolvePeriod(execution);
                // movedOnly is true only for DetailedMovedAccounts; inside BuildDetailedAsync it
                // changes just the file stem and report code.
                return await BuildDetailedAsync(execution, compatibility, exchangeAccountId, period.Start, period.End, execution.Job.Task == ScheduledTaskKind.DetailedMovedAccounts, binding, ct).ConfigureAwait(false);
            case ScheduledTaskKind.SummaryMovedAccounts:
            case ScheduledTaskKind.SummaryStatement:
                // For moved accounts, a detailed read over the recurrence period acts as a gate:
                // without movements nothing is sent. The read's data is otherwise unused.
                if (execution.Job.Task == ScheduledTaskKind.SummaryMovedAccounts)
                {
                    var movementPeriod = ResolvePeriod(execution);
                    var movement = await statementReader.ReadDetailedAsync(compatibility, new(exchangeAccountId, movementPeriod.Start, movementPeriod.End, true), ct).ConfigureAwait(false);
                    if (!movement.HasMovements) return null;
                }
                // The summary uses its own recurrence-to-action mapping and the business date, not
                // ResolvePeriod.
                var action = SummaryAction(execution.Job.Recurrence);
                var summary = await statementReader.ReadLegacySummaryAsync(compatibility, exchangeAccountId, action, execution.BusinessDate, ct).ConfigureAwait(false);
                if (summary.Lines.Count == 0) return null;
                return new(Caption(execution, summary.Caption) + Environment.NewLine + AutoReply.AccountStatementFormatter.FormatSummary(summary), null);
            case ScheduledTaskKind.OutgoingTransferCountForAgents:
                // The count is sent even when it is zero, unlike the other kinds, which return
                // null on empty data.
                var count = await operationalReports.ReadOutgoingTransferCountAsync(notificationAccountId, execution.BusinessDate, ct).ConfigureAwait(false);
                return new(Caption(execution, "عدد الحوالات الصادرة") + Environment.NewLine + $"عدد الحوالات الصادرة خلال يوم {execution.BusinessDate:dd-MM-yyyy}: {count}", null);
            // Reached only after the account and schema checks have passed, so an unknown kind
            // still costs a probe.
            default: throw new InvalidOperationException("Unsupported scheduled task kind.");
        }
    }
    /// <summary>
    /// Recomputes the remote test from the binding itself, because BuildAsync passes the binding
    /// and not its flag.
    /// </summary>
    private async Task<ScheduledTaskContent?> BuildDetailedAsync(ClaimedScheduledExecution execution, Integration.ExchangeSchemaCompatibility compatibility, long exchangeAccountId, Compatibility.BusinessDate start, Compatibility.BusinessDate end, bool movedOnly, Messaging.TemplateDeliveryBinding? binding, CancellationToken ct)
    {
        if (binding?.Method != Messaging.DocumentDeliveryMethod.BelritraTemplate) await RequireFilesAsync(ct).ConfigureAwait(false);
        // The request's final argument is always true, whatever movedOnly is.
        var statement = await statementReader.ReadDetailedAsync(compatibility, new(exchangeAccountId, start, end, true), ct).ConfigureAwait(false);
        if (!statement.HasMovements) return null;
        if (binding?.Method == Messaging.DocumentDeliveryMethod.BelritraTemplate) return Remote(execution, Messaging.CyriliaTemplatePayloadMapper.Statement(binding, statement), $"كشف حساب تفصيلي من {start:dd-MM-yyyy} إلى {end:dd-MM-yyyy}");
        var caption = Caption(execution, $"كشف حساب تفصيلي من {start:dd-MM-yyyy} إلى {end:dd-MM-yyyy}");
        // The render target is built from the statement's own account name and number with a Group
        // recipient and "preview", so template placeholders see the statement account, not the
        // caller's target.
        return await RenderAsync(AutoReply.AccountStatementFormatter.BuildDetailedDocument(statement, caption), caption, movedOnly ? "moved-detailed-statement" : "detailed-statement", RenderOutputFormat.Excel, movedOnly ? "Scheduler.DetailedMovedAccounts" : "Scheduler.DetailedStatement", execution, new(null, exchangeAccountId, statement.AccountName, statement.AccountNumber, Domain.Messaging.RecipientType.Group, "preview"), ct).ConfigureAwait(false);
    }
    private async Task<ScheduledTaskContent?> BuildExchangeRatesAsync(ClaimedScheduledExecution execution, Messaging.TemplateDeliveryBinding? binding, CancellationToken ct)
    {
        if (binding?.Method != Messaging.DocumentDeliveryMethod.BelritraTemplate) await RequireFilesAsync(ct).ConfigureAwait(false);
        var rates = await exchangeRates.LoadEnabledAsync(ct).ConfigureAwait(false);
        // No enabled rates means nothing is sent.
        if (rates.Count == 0) return null;
        var title = await settings.GetStringAsync("ExchangeRates.Title", ct).ConfigureAwait(false);
        if (binding?.Method == Messaging.DocumentDeliveryMethod.BelritraTemplate) return Remote(execution, Messaging.CyriliaTemplatePayloadMapper.Rates(binding, rates, execution.BusinessDate, title), $"أسعار الصرف {execution.BusinessDate:dd-MM-yyyy}");
        var company = await settings.GetStringAsync("Company.DisplayName", ct).ConfigureAwait(false);
        // The synthetic target has an empty account name and no number, so those placeholders
        // render empty.
        return await RenderAsync(AutoReply.ExchangeRateDocumentBuilder.Build(rates, execution.BusinessDate, title, company), Caption(execution, $"أسعار الصرف {execution.BusinessDate:dd-MM-yyyy}"), "exchange-rates", RenderOutputFormat.Png, "Scheduler.ExchangeRates", execution, new(null, null, "", null, Domain.Messaging.RecipientType.Group, "preview"), ct).ConfigureAwait(false);
    }
    /// <summary>
    /// The job caption, or the fallback, is used both as the content caption and inside the payload
    /// through WithCaption; no attachment is produced.
    /// </summary>
    private static ScheduledTaskContent Remote(ClaimedScheduledExecution execution, Messaging.PreparedTemplateDelivery payload, string fallback) { var caption = Caption(execution, fallback); return new(caption, null, Messaging.CyriliaTemplatePayloadMapper.WithCaption(payload, caption)); }
    private async Task<ScheduledTaskContent> RenderAsync(StructuredDocument document, string caption, string stem, RenderOutputFormat format, string reportCode, ClaimedScheduledExecution execution, ScheduledTaskTarget target, CancellationToken ct)
    {
        var resolved = await documentTemplates.ResolveAsync(reportCode, ct).ConfigureAwait(false);
        // These defaults apply only when no designer template matches; a matching template
        // replaces them entirely.
        var options = new DocumentRenderOptions(format, 1080, 1527, "Segoe UI", 38, 28, 24, 54, 12, false);
        long? versionId = null;
        if (resolved is not null)
        {
            // Placeholder keys match with the ordinal comparer, and a missing company name becomes
            // an empty string.
            document = DocumentDesignerDefinitionCodec.Apply(resolved.Definition, document, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["CompanyName"] = await settings.GetStringAsync("Company.DisplayName", ct).ConfigureAwait(false) ?? "",
                ["BusinessDate"] = execution.BusinessDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
                ["AccountName"] = target.AccountName, ["AccountNumber"] = target.AccountNumber ?? "", ["Caption"] = caption
            });
            options = DocumentDesignerDefinitionCodec.Options(resolved.Definition);
            versionId = resolved.DocumentTemplateVersionId;
        }
        var rendered = await renderer.RenderAsync(document, options, ct).ConfigureAwait(false);
        // The file name uses the UTC date at render time, not the business date: stem
        // "daily-documents" with extension ".pdf" gives "daily-documents-yyyyMMdd.pdf". TrimStart
        // keeps a single dot whether or not the renderer's extension starts with one.
        return new(caption, new($"{stem}-{DateTime.UtcNow:yyyyMMdd}.{rendered.FileExtension.TrimStart('.')}", rendered.ContentType, rendered.Bytes, 0, null, versionId), null);
    }
    /// <summary>
    /// Throws instead of returning null, so a missing feature fails the execution rather than
    /// silently skipping it.
    /// </summary>
    private async Task RequireFilesAsync(CancellationToken ct) { if (!await providerFeatures.HasFeatureAsync("Send Files", ct).ConfigureAwait(false)) throw new InvalidOperationException("Provider subscription does not enable Send Files for scheduled task."); }
    /// <summary>
    /// MonthStart covers the previous full month, MonthEnd covers month-to-date, and Daily covers
    /// one day. Any other recurrence covers seven days ending on the business date, for example the
    /// 4th to the 10th for the 10th.
    /// </summary>
    private static (Compatibility.BusinessDate Start, Compatibility.BusinessDate End) ResolvePeriod(ClaimedScheduledExecution x) => x.Job.Recurrence switch
    {
        ScheduleRecurrenceKind.MonthStart => PreviousMonth(x.BusinessDate),
        ScheduleRecurrenceKind.MonthEnd => (new(x.BusinessDate.Year, x.BusinessDate.Month, 1), x.BusinessDate),
        ScheduleRecurrenceKind.Daily => (x.BusinessDate, x.BusinessDate),
        _ => (x.BusinessDate.AddDays(-6), x.BusinessDate)
    };
    /// <summary>
    /// For a date of 15 March, the first of March minus one day gives the last day of February, so
    /// the result runs from 1 February to that day.
    /// </summary>
    private static (Compatibility.BusinessDate Start, Compatibility.BusinessDate End) PreviousMonth(Compatibility.BusinessDate d) { var prior = new Compatibility.BusinessDate(d.Year, d.Month, 1).AddDays(-1); return (new(prior.Year, prior.Month, 1), prior); }
    /// <summary>
    /// Daily maps to the Today action, both month recurrences map to Month, and everything else
    /// maps to Week.
    /// </summary>
    private static string SummaryAction(ScheduleRecurrenceKind recurrence) => recurrence is ScheduleRecurrenceKind.Daily ? "Statement.Summary.Today" : recurrence is ScheduleRecurrenceKind.MonthStart or ScheduleRecurrenceKind.MonthEnd ? "Statement.Summary.Month" : "Statement.Summary.Week";
    /// <summary>
    /// A whitespace-only job caption counts as absent; otherwise the job caption is trimmed and
    /// replaces the fallback.
    /// </summary>
    private static string Caption(ClaimedScheduledExecution x, string fallback) => string.IsNullOrWhiteSpace(x.Job.Caption) ? fallback : x.Job.Caption.Trim();
}
