/*
 * Builds a notification document for one money transfer from a snapshot. It picks the title from
 * the event type and lays out fixed labelled fields. Optional fields are added only when their
 * values are present, and a closing balance line is added on request. Everything goes into a
 * single section with no tables, and numbers and dates use invariant culture so the output does
 * not change with the server locale.
 */
using System.Globalization;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Messaging;

public static class TransferFinancialDocumentBuilder
{
    public static StructuredDocument Build(
        TransferGenerationSnapshot snapshot,
        string companyName,
        bool includeBalance)
    {
        Guard.NotNull(snapshot, nameof(snapshot));

        // Only these two event types are accepted, and any other value throws, so a new transfer
        // event needs its own case here.
        var title = snapshot.EventType switch
        {
            "TransferOutgoing" => "إشعار إرسال حوالة",
            "TransferDisbursed" => "إشعار استلام حوالة",
            _ => throw new InvalidOperationException($"Unsupported transfer document event '{snapshot.EventType}'.")
        };

        // "#,0.####" groups thousands and keeps up to four decimals without trailing zeros; for
        // example, 1234.5 renders as "1,234.5".
        var amountText = $"{snapshot.Amount.ToString("#,0.####", CultureInfo.InvariantCulture)} {snapshot.CurrencyName}";
        var fields = new List<DocumentField>
        {
            new("الحساب", snapshot.AccountName, true),
            new("رقم الحساب", snapshot.AccountNumber ?? string.Empty),
            new("التاريخ", snapshot.BusinessDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)),
            new("المبلغ", amountText, true),
            new("رقم الحوالة", snapshot.PublicNumber)
        };

        if (snapshot.DisplayNumber.HasValue)
        {
            fields.Add(new DocumentField("الرقم الداخلي", snapshot.DisplayNumber.Value.ToString(CultureInfo.InvariantCulture)));
        }

        if (!string.IsNullOrWhiteSpace(snapshot.SourceName))
        {
            fields.Add(new DocumentField("المصدر", snapshot.SourceName));
        }

        if (!string.IsNullOrWhiteSpace(snapshot.TargetName))
        {
            fields.Add(new DocumentField("الجهة", snapshot.TargetName));
        }

        if (!string.IsNullOrWhiteSpace(snapshot.SenderName))
        {
            fields.Add(new DocumentField("المرسل", snapshot.SenderName));
        }

        if (!string.IsNullOrWhiteSpace(snapshot.ReceiverName))
        {
            fields.Add(new DocumentField("المستلم", snapshot.ReceiverName));
        }

        // A zero commission is left out, while a negative one is shown; the currency suffix
        // appears only when a commission currency name exists.
        if (snapshot.Commission != 0m)
        {
            var commission = $"{snapshot.Commission.ToString("#,0.####", CultureInfo.InvariantCulture)}{(string.IsNullOrWhiteSpace(snapshot.CommissionCurrencyName) ? string.Empty : $" {snapshot.CommissionCurrencyName}")}";
            fields.Add(new DocumentField("خدمة التحويل", commission));
        }

        if (!string.IsNullOrWhiteSpace(snapshot.Notes))
        {
            fields.Add(new DocumentField("الملاحظات", snapshot.Notes));
        }

        if (snapshot.EnterTime.HasValue)
        {
            fields.Add(new DocumentField("وقت الإدخال", snapshot.EnterTime.Value.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture)));
        }

        if (includeBalance)
        {
            // A requested balance that is missing is an error, not a silently omitted line.
            if (!snapshot.Balance.HasValue)
            {
                throw new InvalidOperationException("Transfer document requested balance but snapshot balance is missing.");
            }

            // The empty label makes the balance render as a bare bold value.
            fields.Add(new DocumentField(
                string.Empty,
                TemplateFormatter.FormatLegacyBalance(snapshot.Balance.Value, snapshot.CurrencyName),
                bold: true));
        }

        return new StructuredDocument(
            title: title,
            companyName: string.IsNullOrWhiteSpace(companyName) ? null : companyName.Trim(),
            sections:
            [
                new DocumentSection("بيانات الحوالة", fields)
            ],
            tables: []);
    }
}
