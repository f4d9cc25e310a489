/*
 * Turns published exchange-rate lines into a StructuredDocument with one date field and one
 * three-column table of currency, buy and sell prices, using Arabic labels. Build maps each rate
 * to a row through Format, then assembles title, company name, section and table.
 */
using System.Globalization;
using Cyrilia.WhatsApp.Application.Formatting;
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public static class ExchangeRateDocumentBuilder
{
    public static StructuredDocument Build(
        IReadOnlyList<PublishedExchangeRateLine> rates,
        BusinessDate businessDate,
        string title,
        string? companyName,
        MoneyFormatOptions? formatOptions = null)
    {
        // Rows keep the input order, and an empty list yields a table with headers only.
        var table = new DocumentTable(
            ["العملة", "سعر الشراء", "سعر البيع"],
            rates
                .Select(rate => (IReadOnlyList<string>)[
                    rate.CurrencyName,
                    Format(rate.BuyPrice, formatOptions),
                    Format(rate.SellPrice, formatOptions)
                ])
                .ToArray());

        // A blank title falls back to the default Arabic title and a blank company name becomes
        // null; otherwise both are trimmed.
        return new StructuredDocument(
            string.IsNullOrWhiteSpace(title) ? "أسعار الصرف" : title.Trim(),
            string.IsNullOrWhiteSpace(companyName) ? null : companyName.Trim(),
            [
                new DocumentSection(
                    null,
                    [new DocumentField(
                        "التاريخ",
                        businessDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture))])
            ],
            [table],
            null);
    }

    /// <summary>
    /// A missing price becomes an empty cell, so every row still has three columns.
    /// </summary>
    private static string Format(decimal? value, MoneyFormatOptions? formatOptions) =>
        value is null ? string.Empty : MoneyTextFormatter.FormatRate(value.Value, formatOptions);
}
