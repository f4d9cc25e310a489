// Stand-in for WPFLocalizeExtension's ResxLocalizationProvider, written for this project: reads the dictionary set on a view's root.
using System.Globalization;
using System.Resources;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://wpflocalizeextension.codeplex.com", "WPFLocalizeExtension.Providers")]
[assembly: XmlnsDefinition("http://wpflocalizeextension.codeplex.com", "WPFLocalizeExtension.Engine")]
[assembly: XmlnsDefinition("http://wpflocalizeextension.codeplex.com", "WPFLocalizeExtension.Extensions")]
[assembly: XmlnsPrefix("http://wpflocalizeextension.codeplex.com", "lex")]

namespace WPFLocalizeExtension.Providers;

public static class ResxLocalizationProvider
{
    // The root element sets these before its children are read, so later lookups use them.
    private static string? _assembly, _dictionary;
    private static ResourceManager? _resources;

    /// <summary>
    /// Kept in shared static fields, so whichever view set them last serves every later lookup,
    /// while the library reads them per element through inheritance; setting either clears the
    /// cached manager so GetText rebuilds it.
    /// </summary>
    public static readonly DependencyProperty DefaultAssemblyProperty = DependencyProperty.RegisterAttached("DefaultAssembly", typeof(string), typeof(ResxLocalizationProvider),
        new PropertyMetadata(null, (_, e) => { _assembly = (string?)e.NewValue; _resources = null; }));
    public static readonly DependencyProperty DefaultDictionaryProperty = DependencyProperty.RegisterAttached("DefaultDictionary", typeof(string), typeof(ResxLocalizationProvider),
        new PropertyMetadata(null, (_, e) => { _dictionary = (string?)e.NewValue; _resources = null; }));

    public static string? GetDefaultAssembly(DependencyObject element) => (string?)element.GetValue(DefaultAssemblyProperty);
    public static void SetDefaultAssembly(DependencyObject element, string? value) => element.SetValue(DefaultAssemblyProperty, value);
    public static string? GetDefaultDictionary(DependencyObject element) => (string?)element.GetValue(DefaultDictionaryProperty);
    public static void SetDefaultDictionary(DependencyObject element, string? value) => element.SetValue(DefaultDictionaryProperty, value);

    /// <summary>The text of <paramref name="key"/> in the current UI culture, or the key itself.</summary>
    public static string GetText(string key)
    {
        if (_resources is null && _assembly is not null && _dictionary is not null)
        {
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == _assembly);
            var name = assembly?.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + _dictionary + ".resources", StringComparison.Ordinal));
            if (name is not null) _resources = new ResourceManager(name[..^".resources".Length], assembly!);
        }
        return _resources?.GetString(key, CultureInfo.CurrentUICulture) ?? key;
    }
}
