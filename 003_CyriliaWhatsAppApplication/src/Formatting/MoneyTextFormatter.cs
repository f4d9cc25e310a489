/*
 * Converts decimals to text. Format uses DecimalDigits and FormatRate uses ExchangeRateDigits;
 * both go through FormatNumber, which validates the options, rounds half away from zero and
 * formats with a copy of the invariant culture.
 */
using System;
using System.Globalization;

namespace Cyrilia.WhatsApp.Application.Formatting;

public static class MoneyTextFormatter
{
    public static string Format(decimal value, MoneyFormatOptions? options = null)
    {
        options ??= MoneyFormatOptions.Default;
        return FormatNumber(value, options.DecimalDigits, options);
    }

    public static string FormatRate(decimal value, MoneyFormatOptions? options = null)
    {
        options ??= MoneyFormatOptions.Default;
        return FormatNumber(value, options.ExchangeRateDigits, options);
    }

    public static decimal RoundAmount(decimal value, MoneyFormatOptions? options = null)
    {
        options ??= MoneyFormatOptions.Default;
        options.Validate();
        return decimal.Round(value, options.DecimalDigits, MidpointRounding.AwayFromZero);
    }

    private static string FormatNumber(decimal value, int digits, MoneyFormatOptions options)
    {
        options.Validate();
        var format = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        format.NumberDecimalSeparator = options.DecimalSeparator;
        format.NumberGroupSeparator = options.GroupSeparator;
        // The defaults give "#,0.####", so 1234.5 prints as "1,234.5". With trimming off it prints
        // "1,234.5000", and an empty group separator drops grouping.
        var pattern = options.GroupSeparator.Length == 0 ? "0" : "#,0";
        if (digits > 0) pattern += "." + new string(options.TrimTrailingZeros ? '#' : '0', digits);
        var rounded = decimal.Round(value, digits, MidpointRounding.AwayFromZero);
        // Clears a minus sign left on a rounded zero, so -0.00001 at four digits prints as 0.
        if (rounded == 0m) rounded = 0m;
        return rounded.ToString(pattern, format);
    }
}
