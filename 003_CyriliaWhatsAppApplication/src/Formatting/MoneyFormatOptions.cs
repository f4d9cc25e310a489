/*
 * Holds the separator, digit-count and trailing-zero settings used to print money amounts and
 * exchange rates. LoadAsync reads the JSON stored under SettingKey and passes it to FromJson.
 * FromJson returns Default for empty text; otherwise it deserializes the text and runs Validate,
 * so options built this way have passed the separator and digit checks.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Application.Formatting;

public sealed record MoneyFormatOptions
{
    public const string SettingKey = "MoneyFormatting.Options";
    public static MoneyFormatOptions Default { get; } = new();

    public string DecimalSeparator { get; init; } = ".";
    public string GroupSeparator { get; init; } = ",";
    public int DecimalDigits { get; init; } = 4;
    public int ExchangeRateDigits { get; init; } = 6;
    public bool TrimTrailingZeros { get; init; } = true;

    public void Validate()
    {
        // Example: DecimalSeparator "," with GroupSeparator "," fails the last check, while ","
        // with "." or " " passes.
        if ((DecimalSeparator != "." && DecimalSeparator != ",") ||
            (GroupSeparator is not ("" or " " or "," or ".")) ||
            DecimalSeparator == GroupSeparator)
        {
            throw new ArgumentException("اختر فاصلًا عشريًا مختلفًا عن فاصل الآلاف.");
        }
        if (DecimalDigits is < 0 or > 8 || ExchangeRateDigits is < 0 or > 8)
            throw new ArgumentException("عدد الخانات العشرية يجب أن يكون بين صفر وثماني خانات.");
    }

    public static MoneyFormatOptions FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Default;
        // A JSON literal null deserializes to null and is rejected here instead of falling back to
        // Default.
        var value = JsonSerializer.Deserialize<MoneyFormatOptions>(json) ?? throw new ArgumentException("إعداد تنسيق المبالغ غير صالح.");
        value.Validate();
        return value;
    }

    public static async Task<MoneyFormatOptions> LoadAsync(
        IProductSettingReader? settings, CancellationToken cancellationToken)
    {
        if (settings is null) return Default;
        var json = await settings.GetStringAsync(SettingKey, cancellationToken).ConfigureAwait(false);
        return FromJson(json);
    }
}
