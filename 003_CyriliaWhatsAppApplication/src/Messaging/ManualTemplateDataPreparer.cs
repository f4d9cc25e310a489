/*
 * Builds the data for one manual financial template send. It first works out the document kind
 * from the revision manifest and output type, and pairs that kind's mapping into a delivery
 * binding. It then loads the notification account and requires a numeric exchange account id. Next
 * it reads the rows for that kind from one of the sources and passes them to
 * CyriliaTemplatePayloadMapper. Statement and balance reads also probe the source schema on every
 * call. The refusals the code checks are raised as ManualTemplateDataException. The Label switch
 * lists kinds such as transfers and the daily entry notice, but none of them has a preparation
 * case.
 */
using System.Text.Json;
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.Messaging;

/// <summary>
/// Reads the account data a financial template needs from the existing sources and freezes it
/// with the financial mapping of the revision's document type.
/// </summary>
public sealed class ManualTemplateDataPreparer : IManualTemplateDataPreparer
{
    /// <summary>
    /// Statements, Balances and Schema are read through Require, so a missing one becomes a data
    /// exception instead of a null dereference; Accounts, Rates, History and Reports are used
    /// directly.
    /// </summary>
    private readonly ManualTemplateDataSources _sources;

    public ManualTemplateDataPreparer(ManualTemplateDataSources sources) => _sources = sources;

    public async Task<PreparedAccountTemplate> PrepareAsync(
        ManualTemplateDataRequest request,
        ProviderTemplateItem template,
        ProviderTemplateRevision revision,
        ProviderTemplateOutputType output,
        CancellationToken ct)
    {
        // Resolving the kind first means an unsupported manifest or output fails before any
        // account or source is read.
        var kind = ResolveKind(revision, output);
        // The delivery method is fixed for every prepared template, and the field mapping comes
        // from the kind alone.
        var binding = new TemplateDeliveryBinding(kind, DocumentDeliveryMethod.BelritraTemplate, template, revision, output, TemplateDeliveryBinding.MappingFor(kind));
        var account = await _sources.Accounts.ReadDetailsAsync(request.NotificationAccountId, ct).ConfigureAwait(false);
        // The source reads need a numeric id, so an exchange account id such as "12a" stops
        // preparation here.
        if (!long.TryParse(account.ExchangeAccountId, out var exchangeId))
            throw new ManualTemplateDataException("الحساب غير مرتبط بحساب صالح في قاعدة المصدر.");
        var end = request.PeriodEnd;
        switch (kind)
        {
            case ManualTemplateDocumentKind.DetailedStatement:
            {
                // The schema is probed before the statement read, and the last request flag is
                // true only when the request carries a start date.
                var statement = await Require(_sources.Statements).ReadDetailedAsync(await SchemaAsync(ct).ConfigureAwait(false),
                    new AccountStatementReadRequest(exchangeId, request.PeriodStart, end, request.PeriodStart is not null), ct).ConfigureAwait(false);
                // A statement with no movements in the period is refused rather than sent empty.
                if (!statement.HasMovements) throw new ManualTemplateDataException("لا توجد حركة على الحساب في الفترة المحددة.");
                return Prepared(account, $"كشف حساب حتى {Date(end)}", statement.Lines.Count, CyriliaTemplatePayloadMapper.Statement(binding, statement));
            }
            case ManualTemplateDocumentKind.BalanceConfirmation:
            {
                var balance = await Require(_sources.Balances).ReadAsync(await SchemaAsync(ct).ConfigureAwait(false), exchangeId, end, false, ct).ConfigureAwait(false);
                // A missing document reference reaches the mapper as an empty string, and the row
                // count is the number of balance lines.
                return Prepared(account, $"مصادقة رصيد في {Date(end)}", balance.Lines.Count,
                    CyriliaTemplatePayloadMapper.Balance(binding, balance, request.DocumentReference ?? string.Empty));
            }
            case ManualTemplateDocumentKind.ExchangeRates:
            {
                // Every enabled rate is loaded with no account or date filter; the end date only
                // labels the summary and goes to the mapper.
                var rates = await _sources.Rates.LoadEnabledAsync(ct).ConfigureAwait(false);
                return Prepared(account, $"أسعار الصرف في {Date(end)}", rates.Count, CyriliaTemplatePayloadMapper.Rates(binding, rates, end, null));
            }
            case ManualTemplateDocumentKind.NotificationLog:
            {
                // With no start date the window covers only the end day.
                var start = request.PeriodStart ?? end;
                // Both bounds are local midnights converted to UTC, and the end bound is the
                // midnight after the end day. For start = end = day D, the window runs from D
                // 00:00 to D+1 00:00 local time.
                var startUtc = new DateTime(start.Year, start.Month, start.Day).ToUniversalTime();
                var endUtc = new DateTime(end.Year, end.Month, end.Day).AddDays(1).ToUniversalTime();
                // At most 500 history items are requested, so the row count never goes above that
                // cap.
                var history = await _sources.History.LoadAsync(request.NotificationAccountId, request.ReportKind, startUtc, endUtc, 500, ct).ConfigureAwait(false);
                return Prepared(account, $"سجل الإشعارات من {Date(start)} إلى {Date(end)}", history.Items.Count,
                    CyriliaTemplatePayloadMapper.History(binding, exchangeId, account.AccountName, account.AccountNumber, history, request.ReportKind, startUtc, endUtc));
            }
            case ManualTemplateDocumentKind.DailyDocumentsIndex:
            {
                // Only the end date picks the day whose documents are listed.
                var documents = await _sources.Reports.LoadDailyDocumentsAsync(request.NotificationAccountId, end, ct).ConfigureAwait(false);
                return Prepared(account, $"مستندات يوم {Date(end)}", documents.Count,
                    CyriliaTemplatePayloadMapper.Daily(binding, exchangeId, account.AccountName, account.AccountNumber, end, documents));
            }
            default:
                // Kinds without a case, including both transfer kinds and DailyEntryNotice, end
                // here with their label in the message.
                throw new ManualTemplateDataException($"تجهيز {Label(kind)} غير متاح في الإرسال اليدوي.");
        }
    }

    /// <summary>
    /// The summary line and row count travel beside the delivery, so a caller can show what was
    /// prepared without reading the payload.
    /// </summary>
    private static PreparedAccountTemplate Prepared(Accounts.AccountDetails account, string summary, int rows, PreparedTemplateDelivery delivery)
        => new(account.NotificationAccountId, account.AccountName, summary, rows, delivery);

    /// <summary>
    /// The probe runs on each call and must report both compatibility and a schema flavor; a
    /// compatible result without a flavor is still refused.
    /// </summary>
    private async Task<ExchangeSchemaCompatibility> SchemaAsync(CancellationToken ct)
    {
        var schema = await Require(_sources.Schema).ProbeAsync(ct).ConfigureAwait(false);
        if (!schema.IsCompatible || schema.SchemaFlavor is null)
            throw new ManualTemplateDataException("قاعدة المصدر غير متوافقة؛ راجع حالة المصادر.");
        return schema;
    }

    private static T Require<T>(T? source) where T : class
        => source ?? throw new ManualTemplateDataException("قاعدة المصدر غير مضبوطة؛ عيّن CYRILIA_EXCHANGE_DB.");

    /// <summary>
    /// The invariant culture keeps the yyyy-MM-dd text identical whatever the host culture is.
    /// </summary>
    private static string Date(BusinessDate date) => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A kind missing from this list falls back to its enum name.
    /// </summary>
    public static string Label(ManualTemplateDocumentKind kind) => kind switch
    {
        ManualTemplateDocumentKind.DetailedStatement => "كشف حساب تفصيلي",
        ManualTemplateDocumentKind.BalanceConfirmation => "مصادقة رصيد",
        ManualTemplateDocumentKind.TransferOutgoing => "إرسال حوالة",
        ManualTemplateDocumentKind.TransferDisbursed => "استلام حوالة",
        ManualTemplateDocumentKind.ExchangeRates => "أسعار الصرف",
        ManualTemplateDocumentKind.NotificationLog => "سجل الإشعارات",
        ManualTemplateDocumentKind.DailyDocumentsIndex => "مستندات اليوم",
        ManualTemplateDocumentKind.DailyEntryNotice => "إشعار قيد يومية",
        _ => kind.ToString()
    };

    /// <summary>
    /// The revision manifest names its document in "documentType"; only DailyEntryNotice may use
    /// Text output.
    /// </summary>
    public static ManualTemplateDocumentKind ResolveKind(ProviderTemplateRevision revision, ProviderTemplateOutputType output)
    {
        // Malformed JSON throws JsonException from Parse rather than ManualTemplateDataException.
        // The using declaration disposes the parsed document when the method returns.
        using var manifest = JsonDocument.Parse(revision.ContentManifestJson);
        // The parse is case-sensitive, so "detailedStatement" fails. IsDefined rejects numeric
        // text such as "42", which TryParse would accept. Because && binds tighter than ||, the
        // last test refuses Text output for every kind except DailyEntryNotice.
        if (manifest.RootElement.ValueKind != JsonValueKind.Object
            || !manifest.RootElement.TryGetProperty("documentType", out var value) || value.ValueKind != JsonValueKind.String
            || !Enum.TryParse<ManualTemplateDocumentKind>(value.GetString(), false, out var kind) || !Enum.IsDefined(kind)
            || output == ProviderTemplateOutputType.Text && kind != ManualTemplateDocumentKind.DailyEntryNotice)
            throw new ManualTemplateDataException("Unsupported template layout.");
        return kind;
    }
}
