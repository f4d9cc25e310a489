using System.Globalization;
using System.Windows.Data;
using Cyrilia.WhatsApp.Desktop.ViewModels;

namespace Cyrilia.WhatsApp.Desktop.Views;

/// <summary>
/// Localizes Domain &amp; schedule enums via the single typed vocabulary
/// (SchedulerLabels) instead of leaking raw enum names into the grid.
/// </summary>
public sealed class SchedulerLabelConverter : IValueConverter
{
    /// <summary>
    /// Every bound value goes through SchedulerLabels.Describe, so grid text and other labels share
    /// one wording.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        SchedulerLabels.Describe(value);

    /// <summary>
    /// One-way only: Binding.DoNothing stops a two-way binding from writing a label back into the
    /// source.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
