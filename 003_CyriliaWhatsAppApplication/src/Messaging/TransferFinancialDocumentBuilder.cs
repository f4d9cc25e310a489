/*
 * Builds a one-section structured document for a transfer notice from a snapshot. The title comes
 * from the event type, and five core fields are always listed. Optional fields are added only when
 * the snapshot has them, followed by an optional balance line. Fields appear in the order they are
 * added, and every money value goes through the caller's format options.
 */
using System.Globalization;
using Cyrilia.WhatsApp.Application.Formatting;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Messaging;

public static class TransferFinancialDocumentBuilder
{
    public static StructuredDocument Build(
        TransferGenerationSnapshot snapshot,
        string companyName,
        bool includeBalance,
        MoneyFormatOptions? formatOptions = null)
    {
        Guard.NotNull(snapshot, nameof(snapshot));

        // Only the two transfer event types are accepted, and any other value throws. Callers must
        // pass only those events.
        var title = snapshot.EventType switch
        {
            "TransferOutgoing" => "إشعار إرسال حوالة",
            "TransferDisbursed" => "إشعار استلام حوالة",
            _ => throw new InvalidOperationException(
                $"Unsupported transfer document event '{snapshot.EventType}'."),
        };

        // The amount text is the formatted number, then a space, then the currency name.
        var amount = $"{MoneyTextFormatter.Format(snapshot.Amount, formatOptions)} {snapshot.CurrencyName}";

        var fields = new List<DocumentField>
        {
            new("الحساب", snapshot.AccountName, Emphasize: true),
            new("رقم الحساب", snapshot.AccountNumber ?? string.Empty),
            new(
                "التاريخ",
                snapshot.BusinessDate.ToString(
                    "dd-MM-yyyy", CultureInfo.InvariantCulture)),
            new("المبلغ", amount, Emphasize: true),
            new("رقم الحوالة", snapshot.PublicNumber)
        };

        // The internal number is added only when the nullable display number has a value.
        if (snapshot.DisplayNumber is { } displayNumber)
        {
            fields.Add(new(
                "الرقم الداخلي",
                displayNumber.ToString(CultureInfo.InvariantCulture)));
        }

        if (!string.IsNullOrWhiteSpace(snapshot.SourceName))
        {
            fields.Add(new("المصدر", snapshot.SourceName));
        }

        if (!string.IsNullOrWhiteSpace(snapshot.TargetName))
        {
            fields.Add(new("الجهة", snapshot.TargetName));
        }

        if (!string.IsNullOrWhiteSpace(snapshot.SenderName))
        {
            fields.Add(new("المرسل", snapshot.SenderName));
        }

        if (!string.IsNullOrWhiteSpace(snapshot.ReceiverName))
        {
            fields.Add(new("المستلم", snapshot.ReceiverName));
        }

        // The commission row appears for any non-zero value, negative ones included. The currency
        // name is added only when it is not blank.
        if (snapshot.Commission != 0)
        {
            var commission = MoneyTextFormatter.Format(
                snapshot.Commission, formatOptions);

            if (!string.IsNullOrWhiteSpace(snapshot.CommissionCurrencyName))
            {
                commission = $"{commission} {snapshot.CommissionCurrencyName}";
            }

            fields.Add(new("خدمة التحويل", commission));
        }

        if (!string.IsNullOrWhiteSpace(snapshot.Notes))
        {
            fields.Add(new("الملاحظات", snapshot.Notes));
        }

        if (snapshot.EnterTime is { } enterTime)
        {
            fields.Add(new(
                "وقت الإدخال",
                enterTime.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture)));
        }

        // When a balance is requested but missing, the builder throws instead of leaving the row
        // out, so a balance-bearing notice is never sent without one.
        if (includeBalance)
        {
            if (snapshot.Balance is not { } balance)
            {
                throw new InvalidOperationException(
                    "Transfer document requested balance but snapshot balance is missing.");
            }

            // The balance row has an empty label, so only the text from the legacy balance
            // formatter is shown, with emphasis.
            fields.Add(new(
                string.Empty,
                TemplateFormatter.FormatLegacyBalance(
                    balance,
                    snapshot.CurrencyName,
                    formatOptions),
                Emphasize: true));
        }

        // The company name is trimmed, and a blank name becomes null. The document has no tables,
        // and its last part is null.
        return new StructuredDocument(
            title,
            string.IsNullOrWhiteSpace(companyName)
                ? null
                : companyName.Trim(),
            new[]
            {
                new DocumentSection("بيانات الحوالة", fields)
            },
            Array.Empty<DocumentTable>(),
            null);
    }
}
