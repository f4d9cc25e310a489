/*
 * Turns a decimal amount into display text for a multi-binding. The first bound value is the
 * amount, an optional second value supplies format options, and the "Rate" converter parameter
 * switches to rate formatting. Converting back always throws.
 */
using System;
using System.Windows.Data;
using Cyrilia.WhatsApp.Application.Formatting;

namespace Cyrilia.WhatsApp.Desktop.Converters;

/// <summary>
/// Display-only money projection. The optional second value supplies the
/// format options; the "Rate" parameter selects rate formatting.
/// </summary>
public sealed class MoneyDisplayConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A missing or non-decimal first value, such as an unset binding, shows a dash instead of
        // being formatted.
        if (values.Length == 0 || values[0] is not decimal amount) return "—";
        var options = values.Length > 1 ? values[1] as MoneyFormatOptions : null;
        return string.Equals(parameter as string, "Rate", StringComparison.Ordinal)
            ? MoneyTextFormatter.FormatRate(amount, options)
            : MoneyTextFormatter.Format(amount, options);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
        System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException("Monetary display bindings are read-only.");
    }
}
