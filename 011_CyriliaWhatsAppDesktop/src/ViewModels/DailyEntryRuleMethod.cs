/*
 * How a daily entry rule is chosen: Inherit, Belritra or Local.
 */
namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public enum DailyEntryRuleMethod
{
    Inherit,
    Belritra,
    Local
}
