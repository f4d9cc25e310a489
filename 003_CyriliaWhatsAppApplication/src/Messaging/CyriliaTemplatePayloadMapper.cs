/*
 * Builds frozen template deliveries from financial snapshots. Each public builder fills a
 * dictionary of snake_case variables, often seeded by Account with name, number and document date,
 * and passes it to Freeze. Freeze checks the binding against the expected document kind and keeps
 * only keys that the revision's variables schema declares at its top level. It serializes them and
 * has TemplateVariablesInputValidator validate and freeze the result. WithCaption edits an already
 * frozen delivery and re-runs the same validation; dates are written yyyy-MM-dd with the invariant
 * culture.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Application.Scheduling;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Messaging;

/// <summary>
/// Template variables of the financial mappings; only the keys that the revision schema declares
/// are sent, and the result passes TemplateVariablesInputValidator.
/// </summary>
public static class CyriliaTemplatePayloadMapper
{
    /// <summary>
    /// Throws ArgumentException when the binding is not a Belritra template binding or names
    /// another document kind. Values whose key the schema lacks are dropped silently, e.g.
    /// balance_text is omitted when the schema does not declare it.
    /// </summary>
    public static PreparedTemplateDelivery Freeze(TemplateDeliveryBinding binding, ManualTemplateDocumentKind kind, IReadOnlyDictionary<string, object?> values)
    {
        if (binding.Method != DocumentDeliveryMethod.BelritraTemplate || binding.DocumentType != kind)
            throw new ArgumentException("Template binding does not match the document type.");
        // Validate runs before the revision, template, output and mapping version are dereferenced
        // below with null-forgiving operators.
        binding.Validate();
        // Keys are matched against the root's property names only, by exact case-sensitive name.
        using var schema = JsonDocument.Parse(binding.Revision!.VariablesSchemaJson);
        var declared = values.Where(x => schema.RootElement.TryGetProperty(x.Key, out _)).ToDictionary(x => x.Key, x => x.Value);
        // JsonSerializer defaults keep the anonymous row objects' snake_case property names as
        // written; the schema JSON travels with the delivery so WithCaption can consult it later.
        return TemplateVariablesInputValidator.ValidateAndFreeze(new PreparedTemplateDelivery(
            binding.Template!.Id, binding.Revision.Id, binding.Revision.RevisionNumber, binding.Template.Name,
            binding.Output!.Value, JsonSerializer.Serialize(declared), binding.Revision.VariablesSchemaJson, binding.MappingVersion!));
    }

    /// <summary>
    /// Returns the delivery unchanged when the schema has no message_caption; otherwise that
    /// variable is set or overwritten and the delivery re-validated.
    /// </summary>
    public static PreparedTemplateDelivery WithCaption(PreparedTemplateDelivery payload, string caption)
    {
        using var schema = JsonDocument.Parse(payload.SchemaJson);
        if (!schema.RootElement.TryGetProperty("message_caption", out _)) return payload;
        // The frozen VariablesJson is parsed as a JSON object, so the caption replaces any value
        // already present.
        var values = JsonNode.Parse(payload.VariablesJson)!.AsObject();
        values["message_caption"] = caption;
        return TemplateVariablesInputValidator.ValidateAndFreeze(payload with { VariablesJson = values.ToJsonString() });
    }

    /// <summary>
    /// document_date is the snapshot's as-of business date, balance_text the formatted snapshot,
    /// and balances one entry per currency line.
    /// </summary>
    public static PreparedTemplateDelivery Balance(TemplateDeliveryBinding binding, AccountBalanceSnapshot snapshot, string message) =>
        Freeze(binding, ManualTemplateDocumentKind.BalanceConfirmation, new Dictionary<string, object?>(Account(snapshot.AccountName, snapshot.AccountNumber, snapshot.AsOfBusinessDate))
        {
            ["balance_text"] = AccountBalanceTextFormatter.Format(snapshot),
            ["confirmation_message"] = message,
            ["balances"] = snapshot.Lines.Select(x => new { currency_name = x.CurrencyName, amount = x.Amount }).ToArray()
        });

    /// <summary>
    /// document_date comes from PeriodEnd; an open period start or an undated row becomes JSON
    /// null.
    /// </summary>
    public static PreparedTemplateDelivery Statement(TemplateDeliveryBinding binding, AccountStatementSnapshot snapshot) =>
        Freeze(binding, ManualTemplateDocumentKind.DetailedStatement, new Dictionary<string, object?>(Account(snapshot.AccountName, snapshot.AccountNumber, snapshot.PeriodEnd))
        {
            ["period_start"] = snapshot.PeriodStart is { } start ? Date(start) : null,
            ["period_end"] = Date(snapshot.PeriodEnd),
            ["rows"] = snapshot.Lines.Select(x => new
            {
                document_date = x.BusinessDate is { } date ? Date(date) : null,
                document_type = x.DocumentName,
                document_number = x.DocumentNumber,
                currency_name = x.CurrencyName,
                debit = x.Debit,
                credit = x.Credit,
                balance = x.RunningBalance,
                description = x.Notes
            }).ToArray()
        });

    /// <summary>
    /// A blank or whitespace title falls back to the fixed default heading, otherwise it is
    /// trimmed; rates are ordered by DisplayOrder before mapping.
    /// </summary>
    public static PreparedTemplateDelivery Rates(TemplateDeliveryBinding binding, IReadOnlyList<PublishedExchangeRateLine> rates, BusinessDate businessDate, string? title) =>
        Freeze(binding, ManualTemplateDocumentKind.ExchangeRates, new Dictionary<string, object?>
        {
            ["notification_title"] = string.IsNullOrWhiteSpace(title) ? "أسعار الصرف" : title.Trim(),
            ["document_date"] = Date(businessDate),
            ["rates"] = rates.OrderBy(x => x.DisplayOrder).Select(x => new { currency_name = x.CurrencyName, buy_price = x.BuyPrice, sell_price = x.SellPrice }).ToArray()
        });

    /// <summary>
    /// Account fields are passed as given, not through Account. Period bounds and capture times are
    /// formatted from the DateTime values as they are, to the day, with no time-zone conversion.
    /// </summary>
    public static PreparedTemplateDelivery History(TemplateDeliveryBinding binding, long exchangeAccountId, string accountName, string accountNumber,
        NotificationHistorySnapshot snapshot, string eventType, DateTime startUtc, DateTime endUtc) =>
        Freeze(binding, ManualTemplateDocumentKind.NotificationLog, new Dictionary<string, object?>
        {
            ["account_id"] = exchangeAccountId,
            ["account_name"] = accountName,
            ["account_number"] = accountNumber,
            ["document_type"] = eventType,
            ["period_start"] = startUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["period_end"] = endUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["notifications"] = snapshot.Items.Select(x => new { document_type = x.EventType, document_number = x.SourcePrimaryId, document_date = x.CapturedUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }).ToArray()
        });

    /// <summary>
    /// Each CreatedUtc is converted with ToLocalTime, so the time shown depends on the host's time
    /// zone; a value of Unspecified kind is treated as UTC.
    /// </summary>
    public static PreparedTemplateDelivery Daily(TemplateDeliveryBinding binding, long exchangeAccountId, string? accountName, string? accountNumber,
        BusinessDate businessDate, IReadOnlyList<ScheduledDocumentHistoryLine> documents) =>
        Freeze(binding, ManualTemplateDocumentKind.DailyDocumentsIndex, new Dictionary<string, object?>(Account(accountName, accountNumber, businessDate))
        {
            ["account_id"] = exchangeAccountId,
            ["documents"] = documents.Select(x => new { document_type = x.EventType, document_number = x.SourcePrimaryId, created_time = x.CreatedUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture) }).ToArray()
        });

    /// <summary>A transfer notice; the balance is sent only when the destination shows it, and the
    /// caption carries the message text when the content mode sends text with the file.</summary>
    public static PreparedTemplateDelivery Transfer(TemplateDeliveryBinding binding, TransferGenerationSnapshot snapshot, TransferTemplateValues values,
        bool includeBalance, string caption)
    {
        // Freeze is called with the binding's own document type, so any kind the binding names
        // passes the kind check.
        var fields = new Dictionary<string, object?>(Account(snapshot.AccountName, snapshot.AccountNumber, BusinessDate.FromDateTime(snapshot.BusinessDate)))
        {
            // The title is the label of the binding's document type.
            ["notification_title"] = ManualTemplateDataPreparer.Label(binding.DocumentType),
            ["document_number"] = values.PublicOrReferenceNumber,
            ["amount"] = snapshot.Amount,
            ["currency_name"] = values.CurrencyName,
            ["sender_name"] = values.SenderName,
            ["receiver_name"] = values.ReceiverName,
            ["source_name"] = values.SourceName,
            ["transfer_service"] = values.TransferServiceText,
            ["description"] = values.Notes,
            ["message_caption"] = caption
        };
        // Added only on request, so a schema declaring balance_text still gets none when
        // includeBalance is false.
        if (includeBalance) fields["balance_text"] = values.BalanceText;
        return Freeze(binding, binding.DocumentType, fields);
    }

    /// <summary>
    /// Null name or number become empty strings, so all three keys are present for Freeze to
    /// filter.
    /// </summary>
    private static Dictionary<string, object?> Account(string? name, string? number, BusinessDate date) => new()
    {
        ["account_name"] = name ?? string.Empty,
        ["account_number"] = number ?? string.Empty,
        ["document_date"] = Date(date)
    };

    private static string Date(BusinessDate date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
