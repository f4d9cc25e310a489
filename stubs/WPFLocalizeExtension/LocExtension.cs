// Stand-in for WPFLocalizeExtension's Loc markup extension, written for this project: the text of a key from the view's dictionary.
using System.Windows.Markup;
using WPFLocalizeExtension.Providers;

namespace WPFLocalizeExtension.Extensions;

[MarkupExtensionReturnType(typeof(string))]
public class LocExtension : MarkupExtension
{
    public LocExtension() { }
    public LocExtension(string key) => Key = key;

    [ConstructorArgument("key")]
    public string Key { get; set; } = string.Empty;

    public override object ProvideValue(IServiceProvider serviceProvider) => ResxLocalizationProvider.GetText(Key);
}
