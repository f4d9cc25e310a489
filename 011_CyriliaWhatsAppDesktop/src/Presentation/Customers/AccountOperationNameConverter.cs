/*
 * Turns operation codes into display names for one-way bindings.
 */
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using System.Globalization;
using System.Windows.Data;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Customers;

public sealed class AccountOperationNameConverter : IValueConverter
{
    /// <summary>
    /// Three known codes get localized names, any other code is returned unchanged, and null
    /// becomes an empty string, which is also what Convert returns for non-string values.
    /// </summary>
    public static string NameForCode(string? code) => code switch
    {
        "DailyEntry" => ReplacementText.C2DailyEntry,
        "TransferOutgoing" => ReplacementText.C2TransferOutgoing,
        "TransferDisbursed" => ReplacementText.C2TransferDisbursed,
        _ => code ?? ""
    };

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        NameForCode(value as string);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
