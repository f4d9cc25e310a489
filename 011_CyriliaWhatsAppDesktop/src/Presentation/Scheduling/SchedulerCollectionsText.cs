/*
 * Typed accessors for the collection editor's localized strings. Each property looks up the
 * resource key equal to its own name in the SchedulerCollectionsStrings resources for the current
 * UI culture. Every read performs a fresh lookup, so a UI culture change at runtime shows up on
 * the next access.
 */
using System.Globalization;
using System.Resources;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Scheduling;

public static class SchedulerCollectionsText
{
    /// <summary>
    /// The base name must match the embedded resource's full name in this assembly; ResourceManager
    /// falls back through parent cultures to the neutral resources.
    /// </summary>
    private static readonly ResourceManager _resources = new(
        "Cyrilia.WhatsApp.Desktop.Presentation.Scheduling.SchedulerCollectionsStrings",
        typeof(SchedulerCollectionsText).Assembly);
    /// <summary>
    /// A key missing from the resources returns the key itself, so an absent Save entry displays
    /// "Save".
    /// </summary>
    private static string Get(string key) => _resources.GetString(key, CultureInfo.CurrentUICulture) ?? key;
    /// <summary>
    /// Keys come from nameof, so renaming a property changes the key looked up; the resource entry
    /// must be renamed with it.
    /// </summary>
    public static string Title => Get(nameof(Title));
    public static string New => Get(nameof(New));
    public static string Edit => Get(nameof(Edit));
    public static string Choose => Get(nameof(Choose));
    public static string Name => Get(nameof(Name));
    public static string Enabled => Get(nameof(Enabled));
    public static string Members => Get(nameof(Members));
    public static string Search => Get(nameof(Search));
    public static string SelectedCount => Get(nameof(SelectedCount));
    public static string Save => Get(nameof(Save));
    public static string Use => Get(nameof(Use));
    public static string Selected => Get(nameof(Selected));
    public static string Close => Get(nameof(Close));
    public static string Revert => Get(nameof(Revert));
    public static string Reload => Get(nameof(Reload));
    public static string Discard => Get(nameof(Discard));
    public static string Keep => Get(nameof(Keep));
    public static string DiscardPrompt => Get(nameof(DiscardPrompt));
    public static string Hint => Get(nameof(Hint));
    public static string NameRequired => Get(nameof(NameRequired));
    public static string MemberRequired => Get(nameof(MemberRequired));
    public static string Unavailable => Get(nameof(Unavailable));
    public static string UnavailableAccount => Get(nameof(UnavailableAccount));
    public static string LoadFailed => Get(nameof(LoadFailed));
    public static string Missing => Get(nameof(Missing));
    public static string Conflict => Get(nameof(Conflict));
    public static string SaveFailed => Get(nameof(SaveFailed));
    public static string Saved => Get(nameof(Saved));
    public static string SavedReloadFailed => Get(nameof(SavedReloadFailed));
    public static string Unknown => Get(nameof(Unknown));
    public static string ValidationFailed => Get(nameof(ValidationFailed));
    public static string CreateButton => Get(nameof(CreateButton));
    public static string EditButton => Get(nameof(EditButton));
    public static string AccountNumber => Get(nameof(AccountNumber));
    public static string AccountName => Get(nameof(AccountName));
    public static string Available => Get(nameof(Available));
    public static string NoAccounts => Get(nameof(NoAccounts));
}
