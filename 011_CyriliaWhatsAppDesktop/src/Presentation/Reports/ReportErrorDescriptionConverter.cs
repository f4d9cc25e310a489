using System;
using System.Globalization;
using System.Windows.Data;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Reports;

/// <summary>Maps a report error code to its localized description.</summary>
public sealed class ReportErrorDescriptionConverter : IValueConverter
{
    /// <inheritdoc />
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value as string == "PROVIDER_TIMEOUT" ? ReportsText.ProviderTimeout : ReportsText.UnknownError;

    /// <inheritdoc />
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
