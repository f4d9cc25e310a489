/*
 * Shows an element only while its bound value is null; any other value collapses it, and
 * ConvertBack writes nothing back to the source.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Controls;
public sealed class NullVisibilityConverter:IValueConverter
{
    public object Convert(object value,Type targetType,object parameter,CultureInfo culture)=>value==null?Visibility.Visible:Visibility.Collapsed;
    public object ConvertBack(object value,Type targetType,object parameter,CultureInfo culture)=>Binding.DoNothing;
}
