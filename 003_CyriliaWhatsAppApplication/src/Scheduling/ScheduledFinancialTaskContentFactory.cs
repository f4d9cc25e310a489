/*
 * Builds the message content for a claimed scheduled job: plain text, a rendered document
 * attachment, or a prepared template payload. BuildAsync loads money formatting and resolves an
 * optional delivery binding, then dispatches on the job's task kind. The exchange-rate task
 * branches off before the account and schema checks. Every other kind needs both account ids, an
 * optional work-stamp guard and a compatible exchange schema. Each branch reads its data through
 * the injected readers and returns null when there is nothing to send. Document branches either
 * map data into a remote template payload when the binding's method is BelritraTemplate, or
 * require the provider's "Send Files" feature and render through RenderAsync, which applies a
 * stored document design when one exists for the report code.
 */
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Formatting;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Scheduling;

/// <summary>
/// The two optional dependencies change behaviour: without bindings no branch ever takes the remote
/// path, and without accountSource any target carrying a WorkStamp is rejected.
/// </summary>
public sealed class ScheduledFinancialTaskContentFactory(IExchangeSchemaProbe schemaProbe,
    IAccountBalanceSourceReader balanceReader, IAccountStatementSourceReader statementReader,
    IPublishedExchangeRateStore exchangeRates, IProductSettingReader settings,
    Cyrilia.WhatsApp.Provider.Abstractions.IProviderFeatureSource providerFeatures,
    IScheduledOperationalReportSource operationalReports,
    IDocumentTemplateResolver documentTemplates, IDocumentRenderer renderer,
    TemplateDeliveryBindingResolver? bindings = null, IExchangeAccountCatalogReader? accountSource = null)
    : IScheduledTaskContentFactory
{
    /// <summary>
    /// Returns null when the chosen data source has nothing to report. The summary, payment-request
    /// and transfer-count kinds return text only, and the other kinds return an attachment or a
    /// template payload. Failed checks and unsupported kinds throw.
    /// </summary>
    public async Task<ScheduledTaskContent?> BuildAsync(ClaimedScheduledExecution execution, ScheduledTaskTarget target, CancellationToken cancellationToken)
    {
        var formatOptions = await MoneyFormatOptions.LoadAsync(settings, cancellationToken).ConfigureAwait(false);
        var automaticKind = AutomaticTemplateDelivery.ScheduledType(execution.Job.Task);
        // A binding is looked up only when the task kind maps to an automatic template kind and a
        // resolver was injected; otherwise binding stays null and every branch takes the local
        // render path.
        TemplateDeliveryBinding? binding = automaticKind is null || bindings is null ? null
            : (await bindings.ResolveAsync(new TemplateProducerKey(TemplateProducerKind.ScheduledJob, execution.Job.ScheduledJobId),
                automaticKind.Value, cancellationToken).ConfigureAwait(false)).Binding;
        // remote is true only for a non-null binding whose method is BelritraTemplate, which is
        // why later branches can dereference binding! whenever remote holds.
        bool remote = binding?.Method == DocumentDeliveryMethod.BelritraTemplate;
        // Exchange rates take no account, so this branch returns before the account-id, work-stamp
        // and schema checks below.
        if (execution.Job.Task == ScheduledTaskKind.ExchangeRates)
            return await BuildExchangeRatesAsync(execution, binding, formatOptions, cancellationToken).ConfigureAwait(false);

        // Both ids must be present; either one missing fails the run with the same message.
        long notificationAccountId = target.NotificationAccountId
            ?? throw new InvalidOperationException("This scheduled financial task requires a mapped account target.");
        long exchangeAccountId = target.ExchangeAccountId
            ?? throw new InvalidOperationException("This scheduled financial task requires a mapped account target.");
        // A target carrying a work stamp goes through AccountSourceBindingGuard before any data is
        // read; without an account source the run fails at once with the
        // ACCOUNT_SOURCE_UNAVAILABLE code.
        if (target.WorkStamp is not null)
        {
            if (accountSource is null) throw new Cyrilia.WhatsApp.Application.Accounts.AccountWorkChangedException("ACCOUNT_SOURCE_UNAVAILABLE");
            await AccountSourceBindingGuard.RequireAsync(accountSource, target.WorkStamp, cancellationToken).ConfigureAwait(false);
        }

        // The probe result is passed to every reader below, so an incompatible schema or a missing
        // flavor stops the run before any query.
        var compatibility = await schemaProbe.ProbeAsync(cancellationToken).ConfigureAwait(false);
        if (!compatibility.IsCompatible || compatibility.SchemaFlavor is null)
            throw new InvalidOperationException("Exchange schema compatibility check failed for scheduled task.");

        switch (execution.Job.Task)
        {
            case ScheduledTaskKind.BalanceConfirmation:
                // The Send Files check runs before the read, so a provider without that feature
                // fails the run even when the read would have found no lines.
                if (!remote) await RequireFilesAsync(cancellationToken).ConfigureAwait(false);
                var normal = await balanceReader.ReadAsync(compatibility, exchangeAccountId, execution.BusinessDate, false, cancellationToken).ConfigureAwait(false);
                // No lines means there is nothing to confirm, so null is returned and no settings
                // or documents are loaded.
                if (normal.Lines.Count == 0) return null;
                var message = await settings.GetStringAsync("Documents.BalanceConfirmationMessage", cancellationToken).ConfigureAwait(false);
                if (remote) return Remote(execution,
                    CyriliaTemplatePayloadMapper.Balance(binding!, normal, message), $"مصادقة رصيد حتى {execution.BusinessDate:dd-MM-yyyy}");
                var name = await settings.GetStringAsync("Company.DisplayName", cancellationToken).ConfigureAwait(false);
                var doc = BalanceConfirmationDocumentBuilder.Build(normal, message, name, formatOptions);
                return await RenderAsync(doc, Caption(execution, $"مصادقة رصيد حتى {execution.BusinessDate:dd-MM-yyyy}"), "balance-confirmation",
                    RenderOutputFormat.Pdf, "Scheduler.BalanceConfirmation", execution, target, cancellationToken).ConfigureAwait(false);
            case ScheduledTaskKind.PaymentRequest:
                var snap = await balanceReader.ReadAsync(compatibility, exchangeAccountId, execution.BusinessDate, false, cancellationToken).ConfigureAwait(false);
                // Keeps only negative amounts in a record copy; for example, lines of +100, -40
                // and -5 leave -40 and -5, and a snapshot with no negative line yields null. The
                // result is plain text, so no Send Files check applies.
                var debits = snap with { Lines = [.. snap.Lines.Where(x => x.Amount < 0m)] };
                if (debits.Lines.Count == 0) return null;
                return new ScheduledTaskContent(Caption(execution, "طلب سداد") + Environment.NewLine + AccountBalanceTextFormatter.Format(debits, formatOptions), null);
            case ScheduledTaskKind.DetailedEndOfDayStatement:
                // End-of-day uses the business date as both the start and the end of the period.
                return await BuildDetailedAsync(execution, compatibility, exchangeAccountId, execution.BusinessDate, execution.BusinessDate, false, binding, formatOptions, cancellationToken).ConfigureAwait(false);
            case ScheduledTaskKind.DailyDocumentsPdf:
                if (!remote) await RequireFilesAsync(cancellationToken).ConfigureAwait(false);
                // Daily documents are loaded by the notification account id, while the statement
                // and balance readers take the exchange account id.
                var docs = await operationalReports.LoadDailyDocumentsAsync(notificationAccountId, execution.BusinessDate, cancellationToken).ConfigureAwait(false);
                if (docs.Count == 0) return null;
                if (remote) return Remote(execution, CyriliaTemplatePayloadMapper.Daily(binding!, exchangeAccountId, target.AccountName, target.AccountNumber, execution.BusinessDate, docs), "مستندات اليوم");
                // Each row holds the event type, the source id and the creation time converted
                // from UTC to the running process's local time zone, formatted as HH:mm:ss with
                // invariant culture.
                var rows = docs.Select(x => (IReadOnlyList<string>)[x.EventType, x.SourcePrimaryId, x.CreatedUtc.ToLocalTime().ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)]).ToArray();
                var report = new StructuredDocument("مستندات اليوم", execution.BusinessDate.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture), [],
                    [new DocumentTable(["العملية", "المرجع", "الوقت"], rows)], "المصدر: BusinessEvent/Snapshot غير القابل للتغيير.");
                return await RenderAsync(report, Caption(execution, "مستندات اليوم"), "daily-documents", RenderOutputFormat.Pdf, "Scheduler.DailyDocuments", execution, target, cancellationToken).ConfigureAwait(false);
            case ScheduledTaskKind.DetailedStatement:
            case ScheduledTaskKind.DetailedMovedAccounts:
                // Both kinds share the period from ResolvePeriod; the moved flag only picks the
                // file stem and the report code.
                var (start, end) = ResolvePeriod(execution);
                return await BuildDetailedAsync(execution, compatibility, exchangeAccountId, start, end, execution.Job.Task == ScheduledTaskKind.DetailedMovedAccounts, binding, formatOptions, cancellationToken).ConfigureAwait(false);
            case ScheduledTaskKind.SummaryMovedAccounts:
            case ScheduledTaskKind.SummaryStatement:
                // For the moved-accounts kind, a detailed read over the resolved period acts only
                // as a gate: with no movements nothing is sent, and the read result is otherwise
                // discarded.
                if (execution.Job.Task == ScheduledTaskKind.SummaryMovedAccounts)
                {
                    var (movedStart, movedEnd) = ResolvePeriod(execution);
                    var moved = await statementReader.ReadDetailedAsync(compatibility, new AccountStatementReadRequest(exchangeAccountId, movedStart, movedEnd, true), cancellationToken).ConfigureAwait(false);
                    if (!moved.HasMovements) return null;
                }
                // The summary itself is read by action name and business date, not by the resolved
                // period.
                var action = SummaryAction(execution.Job.Recurrence);
                var snapshot = await statementReader.ReadLegacySummaryAsync(compatibility, exchangeAccountId, action, execution.BusinessDate, cancellationToken).ConfigureAwait(false);
                if (snapshot.Lines.Count == 0) return null;
                return new ScheduledTaskContent(Caption(execution, snapshot.Caption) + Environment.NewLine + AccountStatementFormatter.FormatSummary(snapshot, formatOptions), null);
            case ScheduledTaskKind.OutgoingTransferCountForAgents:
                // The count is sent even when it is zero, because this kind has no empty-data
                // check.
                var transferCount = await operationalReports.ReadOutgoingTransferCountAsync(notificationAccountId, execution.BusinessDate, cancellationToken).ConfigureAwait(false);
                return new ScheduledTaskContent(Caption(execution, "عدد الحوالات الصادرة") + Environment.NewLine + $"عدد الحوالات الصادرة خلال يوم {execution.BusinessDate:dd-MM-yyyy}: {transferCount}", null);
            default:
                throw new InvalidOperationException("Unsupported scheduled task kind.");
        }
    }

    private async Task<ScheduledTaskContent?> BuildExchangeRatesAsync(
        ClaimedScheduledExecution execution, TemplateDeliveryBinding? binding,
        MoneyFormatOptions formatOptions, CancellationToken ct)
    {
        // Send Files is required only when the rates will be rendered locally, not when a
        // BelritraTemplate binding carries them.
        if (binding?.Method != DocumentDeliveryMethod.BelritraTemplate)
            await RequireFilesAsync(ct).ConfigureAwait(false);
        var lines = await exchangeRates.LoadEnabledAsync(ct).ConfigureAwait(false);
        if (lines.Count == 0) return null;
        var title = await settings.GetStringAsync("ExchangeRates.Title", ct).ConfigureAwait(false);
        if (binding?.Method == DocumentDeliveryMethod.BelritraTemplate)
            return Remote(execution, CyriliaTemplatePayloadMapper.Rates(
                binding, lines, execution.BusinessDate, title),
                $"أسعار الصرف {execution.BusinessDate:dd-MM-yyyy}");
        var name = await settings.GetStringAsync("Company.DisplayName", ct).ConfigureAwait(false);
        var doc = ExchangeRateDocumentBuilder.Build(
            lines, execution.BusinessDate, title, name, formatOptions);
        // Rates render as PNG. The target built here has an empty account name and no account
        // number, so those template tokens resolve to empty strings.
        return await RenderAsync(doc, Caption(execution,
            $"أسعار الصرف {execution.BusinessDate:dd-MM-yyyy}"), "exchange-rates",
            RenderOutputFormat.Png, "Scheduler.ExchangeRates", execution,
            new ScheduledTaskTarget(null, null, string.Empty, null,
                default, "preview", null), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The caption, either the job caption or the fallback, becomes the content text and is also
    /// written into the payload through WithCaption, so the two match.
    /// </summary>
    private static ScheduledTaskContent Remote(
        ClaimedScheduledExecution execution, PreparedTemplateDelivery payload, string fallback)
    {
        var caption = Caption(execution, fallback);
        return new ScheduledTaskContent(caption, null,
            CyriliaTemplatePayloadMapper.WithCaption(payload, caption));
    }

    /// <summary>
    /// movedOnly does not change the read request, which always passes true; it only selects the
    /// stem and the report code.
    /// </summary>
    private async Task<ScheduledTaskContent?> BuildDetailedAsync(ClaimedScheduledExecution execution, ExchangeSchemaCompatibility compatibility, long exchangeAccountId, BusinessDate start, BusinessDate end, bool movedOnly, TemplateDeliveryBinding? binding, MoneyFormatOptions formatOptions, CancellationToken ct)
    {
        if (binding?.Method != DocumentDeliveryMethod.BelritraTemplate)
            await RequireFilesAsync(ct).ConfigureAwait(false);
        var snapshot = await statementReader.ReadDetailedAsync(compatibility, new AccountStatementReadRequest(exchangeAccountId, start, end, true), ct).ConfigureAwait(false);
        if (!snapshot.HasMovements) return null;
        if (binding?.Method == DocumentDeliveryMethod.BelritraTemplate)
            return Remote(execution, CyriliaTemplatePayloadMapper.Statement(binding, snapshot), $"كشف حساب تفصيلي من {start:dd-MM-yyyy} إلى {end:dd-MM-yyyy}");
        var caption = Caption(execution, $"كشف حساب تفصيلي من {start:dd-MM-yyyy} إلى {end:dd-MM-yyyy}");
        var document = AccountStatementFormatter.BuildDetailedDocument(snapshot, caption, formatOptions);
        // A new target is built from the snapshot, so the AccountName and AccountNumber tokens
        // come from the statement read rather than from the scheduling target.
        return await RenderAsync(document, caption, movedOnly ? "moved-detailed-statement" : "detailed-statement", RenderOutputFormat.Pdf,
            movedOnly ? "Scheduler.DetailedMovedAccounts" : "Scheduler.DetailedStatement", execution, new ScheduledTaskTarget(null, exchangeAccountId, snapshot.AccountName, snapshot.AccountNumber, default, "preview", null), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Without a stored design for reportCode, the document renders with the fixed default options
    /// and no template version. With a stored design, the design's options replace the defaults
    /// entirely and its version id is recorded on the attachment.
    /// </summary>
    private async Task<ScheduledTaskContent> RenderAsync(StructuredDocument document, string caption, string stem, RenderOutputFormat format, string reportCode, ClaimedScheduledExecution execution, ScheduledTaskTarget target, CancellationToken ct)
    {
        var resolved = await documentTemplates.ResolveAsync(reportCode, ct).ConfigureAwait(false);
        DocumentRenderOptions options = new(format, 1080, 1527, "Segoe UI", 38f, 28f, 24f, 54f, 12f, false);
        long? versionId = null;
        if (resolved is not null)
        {
            // Token keys are matched case-sensitively; a null company name or a null account
            // number becomes an empty string.
            var tokens = new Dictionary<string, string>(StringComparer.Ordinal) {
                ["CompanyName"] = await settings.GetStringAsync("Company.DisplayName", ct).ConfigureAwait(false) ?? "",
                ["BusinessDate"] = execution.BusinessDate.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture),
                ["AccountName"] = target.AccountName,
                ["AccountNumber"] = target.AccountNumber ?? "",
                ["Caption"] = caption };
            document = DocumentDesignerDefinitionCodec.Apply(resolved.Definition,
                document, tokens);
            options = DocumentDesignerDefinitionCodec.Options(resolved.Definition);
            versionId = resolved.DocumentTemplateVersionId;
        }
        StructuredDocument report = document;
        var rendered = await renderer.RenderAsync(report, options, ct).ConfigureAwait(false);
        // The file name is the stem, then the current UTC date (not the business date), then the
        // renderer's extension with any leading dot trimmed, so ".pdf" and "pdf" both give
        // stem-yyyyMMdd.pdf.
        return new ScheduledTaskContent(caption, new ScheduledOutboundAttachment($"{stem}-{DateTime.UtcNow:yyyyMMdd}.{rendered.FileExtension.TrimStart('.')}", rendered.ContentType, rendered.Bytes, DocumentTemplateVersionId: versionId));
    }

    private async Task RequireFilesAsync(CancellationToken cancellationToken)
    {
        // Throws rather than returning a flag, so the exception itself stops a run whose provider
        // cannot send files.
        if (!await providerFeatures.HasFeatureAsync("Send Files", cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("Provider subscription does not enable Send Files for scheduled task.");
    }

    /// <summary>
    /// MonthStart gives the whole previous month, and MonthEnd gives day 1 of the current month up
    /// to the business date. Daily gives that single day. Any other recurrence gives the business
    /// date and the six days before it, seven days in all.
    /// </summary>
    private static (BusinessDate Start, BusinessDate End) ResolvePeriod(ClaimedScheduledExecution x)
        => x.Job.Recurrence switch
        {
            ScheduleRecurrenceKind.MonthStart => PreviousMonth(x.BusinessDate),
            ScheduleRecurrenceKind.Daily => (x.BusinessDate, x.BusinessDate),
            ScheduleRecurrenceKind.MonthEnd => (new BusinessDate(x.BusinessDate.Year, x.BusinessDate.Month, 1), x.BusinessDate),
            _ => (x.BusinessDate.AddDays(-6), x.BusinessDate)
        };
    /// <summary>
    /// Stepping back one day from the first of the month lands on the previous month's last day,
    /// which also rolls the year back when the month is January.
    /// </summary>
    private static (BusinessDate Start, BusinessDate End) PreviousMonth(BusinessDate d)
    { var anchor = new BusinessDate(d.Year, d.Month, 1).AddDays(-1); return (new(anchor.Year, anchor.Month, 1), anchor); }
    /// <summary>
    /// Any recurrence not listed falls to the week summary, matching the seven-day window
    /// ResolvePeriod gives those same recurrences.
    /// </summary>
    private static string SummaryAction(ScheduleRecurrenceKind recurrence) => recurrence switch
    {
        ScheduleRecurrenceKind.Daily => "Statement.Summary.Today",
        ScheduleRecurrenceKind.MonthStart or ScheduleRecurrenceKind.MonthEnd => "Statement.Summary.Month",
        _ => "Statement.Summary.Week"
    };
    /// <summary>
    /// A null, empty or whitespace-only job caption uses the fallback; otherwise the job caption is
    /// used, trimmed.
    /// </summary>
    private static string Caption(ClaimedScheduledExecution x, string fallback)
        => string.IsNullOrWhiteSpace(x.Job.Caption) ? fallback : x.Job.Caption.Trim();
}
