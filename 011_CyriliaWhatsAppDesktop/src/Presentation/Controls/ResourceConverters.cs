using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Controls;
/// <summary>
/// Visible for true, a non-empty string, a non-zero number or any other non-null value; Invert
/// swaps the result. Backs the shared visibility keys of Themes/CyriliaResources.xaml.
/// </summary>
public sealed class VisibleWhenConverter : IValueConverter
{
    public bool Invert { get; set; }
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        (value switch { null => false, bool flag => flag, string text => text.Length > 0, int number => number != 0, _ => true }) != Invert ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
/// <summary>Negates a bool, or gives Collapsed for true when the target is a Visibility.</summary>
public sealed class NotConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        targetType == typeof(Visibility) ? (value is true ? Visibility.Collapsed : Visibility.Visible) : value is not true;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is bool flag ? !flag : Binding.DoNothing;
}
/// <summary>Picks the brush named by a severity (Error, Warning, Success); other values keep the default.</summary>
public sealed class SeverityBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        System.Windows.Application.Current?.TryFindResource($"{value}Brush") ?? DependencyProperty.UnsetValue;
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
