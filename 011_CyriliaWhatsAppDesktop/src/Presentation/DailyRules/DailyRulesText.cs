/*
 * Exposes localized text for the daily rules screens as static string properties. Each property is
 * read from one embedded resource table in the UI culture that is current when the property is
 * read. Every property passes its own name as the lookup key, so renaming a property changes which
 * resource entry it reads.
 */
using System.Globalization;
using System.Resources;

namespace Cyrilia.WhatsApp.Desktop.Presentation.DailyRules;

public static class DailyRulesText
{
    /// <summary>
    /// One ResourceManager is shared by the whole class. The base name must match the embedded
    /// resource's full name in this assembly for any lookup to succeed.
    /// </summary>
    private static readonly ResourceManager _resources = new(
        "Cyrilia.WhatsApp.Desktop.Presentation.DailyRules.DailyRulesStrings",
        typeof(DailyRulesText).Assembly
    );

    /// <summary>
    /// CurrentUICulture is read on each call, so a culture change affects the next property read. A
    /// key absent from the table returns the key itself rather than null: a missing Title entry
    /// yields "Title".
    /// </summary>
    private static string Get(string key) =>
        _resources.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    public static string Title => Get(nameof(Title));
    public static string AccountScope => Get(nameof(AccountScope));
    public static string GroupLinkScope => Get(nameof(GroupLinkScope));
    public static string AccountIdentity => Get(nameof(AccountIdentity));
    public static string GroupLinkIdentity => Get(nameof(GroupLinkIdentity));
    public static string NewRule => Get(nameof(NewRule));
    public static string EditRule => Get(nameof(EditRule));
    public static string SavedRules => Get(nameof(SavedRules));
    public static string Document => Get(nameof(Document));
    public static string Direction => Get(nameof(Direction));
    public static string Method => Get(nameof(Method));
    public static string Template => Get(nameof(Template));
    public static string State => Get(nameof(State));
    public static string Enabled => Get(nameof(Enabled));
    public static string DisabledMeaning => Get(nameof(DisabledMeaning));
    public static string InheritMeaning => Get(nameof(InheritMeaning));
    public static string LoadTemplates => Get(nameof(LoadTemplates));
    public static string More => Get(nameof(More));
    public static string Output => Get(nameof(Output));
    public static string Save => Get(nameof(Save));
    public static string Reload => Get(nameof(Reload));
    public static string Close => Get(nameof(Close));
    public static string Unsaved => Get(nameof(Unsaved));
    public static string PreviewTitle => Get(nameof(PreviewTitle));
    public static string SavedOnly => Get(nameof(SavedOnly));
    public static string ObservedEvents => Get(nameof(ObservedEvents));
    public static string Number => Get(nameof(Number));
    public static string Preview => Get(nameof(Preview));
    public static string Reevaluate => Get(nameof(Reevaluate));
    public static string UnsavedPreview => Get(nameof(UnsavedPreview));
    public static string Advanced => Get(nameof(Advanced));
    public static string SourceReviewFormat => Get(nameof(SourceReviewFormat));
    public static string EventIdentityFormat => Get(nameof(EventIdentityFormat));
    public static string EventAttemptFormat => Get(nameof(EventAttemptFormat));
    public static string Priority => Get(nameof(Priority));
    public static string ReevaluateMeaning => Get(nameof(ReevaluateMeaning));
}
