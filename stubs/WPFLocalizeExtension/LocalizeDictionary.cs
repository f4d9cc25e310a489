// Stand-in for WPFLocalizeExtension's LocalizeDictionary, written for this project: the attached settings the XAML sets, without effect here.
using System.Windows;

namespace WPFLocalizeExtension.Engine;

public static class LocalizeDictionary
{
    /// <summary>
    /// DesignCulture has no callback here, while the library uses it as the culture shown in the
    /// designer.
    /// </summary>
    public static readonly DependencyProperty DesignCultureProperty = DependencyProperty.RegisterAttached("DesignCulture", typeof(string), typeof(LocalizeDictionary));
    public static readonly DependencyProperty IncludeInvariantCultureProperty = DependencyProperty.RegisterAttached("IncludeInvariantCulture", typeof(bool), typeof(LocalizeDictionary), new PropertyMetadata(true));

    public static string? GetDesignCulture(DependencyObject element) => (string?)element.GetValue(DesignCultureProperty);
    public static void SetDesignCulture(DependencyObject element, string? value) => element.SetValue(DesignCultureProperty, value);
    public static bool GetIncludeInvariantCulture(DependencyObject element) => (bool)element.GetValue(IncludeInvariantCultureProperty);
    public static void SetIncludeInvariantCulture(DependencyObject element, bool value) => element.SetValue(IncludeInvariantCultureProperty, value);
}
