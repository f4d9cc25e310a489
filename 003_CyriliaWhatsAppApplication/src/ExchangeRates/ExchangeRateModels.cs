/*
 * Holds exchange-rate rows for display and builds import rows from source rates, naming each as a
 * currency pair plus branch, such as "USD / 7 — عام". FromSource joins PairLabel and BranchLabel
 * with a dash. FromSource does not call Validate, so callers must call it on each built row.
 */
using System.Globalization;

namespace Cyrilia.WhatsApp.Application.ExchangeRates;

public sealed record PublishedExchangeRateItem(
    long Id,
    string CurrencyName,
    decimal? BuyPrice,
    decimal? SellPrice,
    bool IsEnabled,
    int DisplayOrder,
    byte[] RowVersion)
{
    public string StatusText => IsEnabled ? "مفعّل" : "معطّل";
}

public sealed record ImportPublishedExchangeRate(
    string CurrencyName,
    decimal? BuyPrice,
    decimal? SellPrice)
{
    public static ImportPublishedExchangeRate FromSource(SourceExchangeRate source) =>
        new($"{PairLabel(source)} — {BranchLabel(source)}", source.BuyPrice, source.SellPrice);

    /// <summary>
    /// Each currency falls back from name to code to id, e.g. "USD / 7".
    /// </summary>
    public static string PairLabel(SourceExchangeRate source) =>
        $"{Label(source.SourceCurrencyName, source.SourceCurrencyCode, source.SourceCurrencyId)} / {
            Label(source.TargetCurrencyName, source.TargetCurrencyCode, source.TargetCurrencyId)}";

    /// <summary>
    /// A nameless branch falls back to its id, e.g. "فرع 3"; a rate without a branch is general.
    /// </summary>
    public static string BranchLabel(SourceExchangeRate source) =>
        !string.IsNullOrWhiteSpace(source.BranchName) ? source.BranchName
            : source.BranchId is null ? "عام" : "فرع " + source.BranchId.Value.ToString(CultureInfo.InvariantCulture);

    public void Validate()
    {
        // Only the trimmed length is checked, so surrounding spaces stay in the stored name but
        // don't count toward the 64-character limit.
        if (string.IsNullOrWhiteSpace(CurrencyName) || CurrencyName.Trim().Length > 64)
        {
            throw new PublishedRateValidationException("اسم العرض مطلوب وبحد أقصى 64 حرفًا.");
        }
        foreach (var value in new[] { BuyPrice, SellPrice })
        {
            // A null price passes. The rounding test rejects more than six decimal places:
            // 1.2345678 rounds to 1.234568, which differs from the input, so it throws.
            if (value is not null
                && (value.Value > 999999999999.999999m
                    || value.Value < -999999999999.999999m
                    || decimal.Round(value.Value, 6) != value.Value))
            {
                throw new PublishedRateValidationException(
                    "السعر يتجاوز السعة المسموحة أو ست منازل عشرية.");
            }
        }
    }

    /// <summary>
    /// Blank or whitespace-only names and codes count as missing, so the numeric id is the last
    /// fallback.
    /// </summary>
    private static string Label(string name, string code, long id) =>
        string.IsNullOrWhiteSpace(name)
            ? string.IsNullOrWhiteSpace(code)
                ? id.ToString(CultureInfo.InvariantCulture)
                : code
            : name;
}
