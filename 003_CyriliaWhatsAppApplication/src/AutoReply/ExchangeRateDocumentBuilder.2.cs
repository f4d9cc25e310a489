/*
 * Turns a list of published exchange rates into a StructuredDocument with a title, an optional
 * company name, one section holding a date field, and a three-column table of currency name, buy
 * price and sell price. A blank title falls back to a fixed default and a blank company name
 * becomes null.
 */
using System.Globalization;
using Cyrilia.WhatsApp.Application.Rendering;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public static class ExchangeRateDocumentBuilder
{
    public static StructuredDocument Build(
        IReadOnlyList<PublishedExchangeRateLine> rates,
        Cyrilia.WhatsApp.Compatibility.BusinessDate businessDate,
        string title,
        string companyName)
    {
        // Rows keep the order of rates; an empty list still yields a table with headers and no
        // rows.
        var rows = rates
            .Select(rate => (IReadOnlyList<string>)new[]
            {
                rate.CurrencyName,
                Format(rate.BuyPrice),
                Format(rate.SellPrice)
            })
            .ToArray();

        return new StructuredDocument(
            string.IsNullOrWhiteSpace(title) ? "\u0623\u0633\u0639\u0627\u0631 \u0627\u0644\u0635\u0631\u0641" : title.Trim(),
            string.IsNullOrWhiteSpace(companyName) ? null : companyName.Trim(),
            new[]
            {
                new DocumentSection(null, new[]
                {
                    new DocumentField(
                        "\u0627\u0644\u062A\u0627\u0631\u064A\u062E",
                        businessDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture))
                })
            },
            new[] { new DocumentTable(new[] { "العملة", "سعر الشراء", "سعر البيع" }, rows) });
    }

    private static string Format(decimal? value)
    {
        // A null price gives an empty cell; otherwise thousands are grouped and up to six decimals
        // kept without trailing zeros, so 1234.50 becomes "1,234.5" and 0.1234567 rounds to
        // "0.123457".
        return value?.ToString("#,0.######", CultureInfo.InvariantCulture) ?? string.Empty;
    }
}
