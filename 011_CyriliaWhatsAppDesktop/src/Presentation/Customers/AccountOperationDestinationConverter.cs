/*
 * Converts a byte destination code to display text for one-way bindings.
 */
using Cyrilia.WhatsApp.Desktop.Presentation.Resources;
using System.Globalization;
using System.Windows.Data;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Customers;

public sealed class AccountOperationDestinationConverter : IValueConverter
{
    /// <summary>
    /// 0, 1 and 2 map to localized labels and other bytes to their number text (7 gives "7"). Any
    /// non-byte value, including a boxed int, gives an empty string.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is byte destination ? destination switch
    {
        0 => ReplacementText.C2Private,
        1 => ReplacementText.C2GroupOnly,
        2 => ReplacementText.C2Both,
        _ => destination.ToString(culture)
    } : "";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
