/*
 * Provides localized display text for the templates screens by reading strings from an embedded
 * resource table in this assembly, looked up under the current UI culture. Each public property
 * name is also its resource key, so every access runs a fresh lookup through the shared resource
 * manager rather than returning a cached value. ScopeLabel turns a template producer kind into one
 * of those texts. TemplateTabChoice pairs a tab with the label to show for it.
 */
using System.Globalization;
using System.Resources;
using Cyrilia.WhatsApp.Application.Messaging;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Templates;

public static class TemplatesText
{
    /// <summary>
    /// The base name must match the embedded resource's full manifest name exactly. If it doesn't,
    /// lookups fail when a string is first requested, not when this class is initialized.
    /// </summary>
    private static readonly ResourceManager Resources = new(
        "Cyrilia.WhatsApp.Desktop.Presentation.Templates.TemplatesStrings",
        typeof(TemplatesText).Assembly);

    /// <summary>
    /// The culture is read on every call, so a change to CultureInfo.CurrentUICulture shows up the
    /// next time a property is read. A key that no resource set in the fallback chain contains
    /// makes GetString return null. That null is turned into an exception naming the key, so a
    /// missing entry fails loudly instead of showing blank text.
    /// </summary>
    private static string Get(string key)
    {
        return Resources.GetString(key, CultureInfo.CurrentUICulture)
            ?? throw new MissingManifestResourceException("Missing templates text: " + key);
    }

    /// <summary>
    /// nameof ties each key to its property name. Renaming a property therefore renames the key it
    /// reads, and the resource file has to be updated to match or reads will throw.
    /// </summary>
    public static string Defaults => Get(nameof(Defaults));
    public static string Published => Get(nameof(Published));
    public static string Customizations => Get(nameof(Customizations));
    public static string LocalTexts => Get(nameof(LocalTexts));
    public static string DocumentType => Get(nameof(DocumentType));
    public static string Delivery => Get(nameof(Delivery));
    public static string Template => Get(nameof(Template));
    public static string Revision => Get(nameof(Revision));
    public static string Output => Get(nameof(Output));
    public static string Unconfigured => Get(nameof(Unconfigured));
    public static string Local => Get(nameof(Local));
    public static string Belritra => Get(nameof(Belritra));
    public static string Scope => Get(nameof(Scope));
    public static string AccountOperation => Get(nameof(AccountOperation));
    public static string GroupRule => Get(nameof(GroupRule));
    public static string ScheduledJob => Get(nameof(ScheduledJob));
    public static string AutoReply => Get(nameof(AutoReply));
    public static string DailyRule => Get(nameof(DailyRule));
    public static string AllScopes => Get(nameof(AllScopes));
    public static string ReadFailed => Get(nameof(ReadFailed));
    public static string AuthenticationRequired => Get(nameof(AuthenticationRequired));
    public static string ProviderDenied => Get(nameof(ProviderDenied));
    public static string NoDefaults => Get(nameof(NoDefaults));
    public static string NoPublished => Get(nameof(NoPublished));
    public static string NoCustomizations => Get(nameof(NoCustomizations));
    /// <summary>
    /// Hint and prompt texts such as this one are read like labels. Any placeholders they contain
    /// are filled in by the caller, not here.
    /// </summary>
    public static string PinnedHint => Get(nameof(PinnedHint));
    public static string LatestPublication => Get(nameof(LatestPublication));
    public static string UseLatest => Get(nameof(UseLatest));
    public static string NoRevisionHistory => Get(nameof(NoRevisionHistory));
    public static string LoadedScope => Get(nameof(LoadedScope));
    public static string Inputs => Get(nameof(Inputs));
    public static string InputName => Get(nameof(InputName));
    public static string InputType => Get(nameof(InputType));
    public static string Required => Get(nameof(Required));
    public static string NoInputs => Get(nameof(NoInputs));
    public static string Unsupported => Get(nameof(Unsupported));
    public static string SavedOnly => Get(nameof(SavedOnly));
    public static string NoSelection => Get(nameof(NoSelection));
    public static string InvalidCode => Get(nameof(InvalidCode));
    public static string TextRequired => Get(nameof(TextRequired));
    /// <summary>
    /// Like the other validation texts, this one is only looked up here. Deciding when to show it
    /// is left to the callers.
    /// </summary>
    public static string UnknownTokens => Get(nameof(UnknownTokens));
    public static string Title => Get(nameof(Title));
    public static string Subtitle => Get(nameof(Subtitle));
    public static string Refresh => Get(nameof(Refresh));
    public static string More => Get(nameof(More));
    public static string Search => Get(nameof(Search));
    public static string ApplySearch => Get(nameof(ApplySearch));
    public static string NewText => Get(nameof(NewText));
    public static string Name => Get(nameof(Name));
    public static string Code => Get(nameof(Code));
    public static string OptionalName => Get(nameof(OptionalName));
    public static string InitialText => Get(nameof(InitialText));
    public static string Text => Get(nameof(Text));
    public static string SaveVersion => Get(nameof(SaveVersion));
    public static string Create => Get(nameof(Create));
    public static string Revert => Get(nameof(Revert));
    public static string History => Get(nameof(History));
    public static string Preview => Get(nameof(Preview));
    public static string Tokens => Get(nameof(Tokens));
    public static string Assignments => Get(nameof(Assignments));
    public static string Operation => Get(nameof(Operation));
    public static string Account => Get(nameof(Account));
    public static string Group => Get(nameof(Group));
    public static string Priority => Get(nameof(Priority));
    public static string Assign => Get(nameof(Assign));
    public static string Clear => Get(nameof(Clear));
    public static string CurrentAssignments => Get(nameof(CurrentAssignments));
    public static string NoLocal => Get(nameof(NoLocal));
    public static string PickLocal => Get(nameof(PickLocal));
    public static string Definitions => Get(nameof(Definitions));
    public static string Rules => Get(nameof(Rules));
    public static string RulesHint => Get(nameof(RulesHint));
    public static string Edit => Get(nameof(Edit));
    public static string SavedRevision => Get(nameof(SavedRevision));
    public static string Outputs => Get(nameof(Outputs));
    public static string Documents => Get(nameof(Documents));
    public static string PickPublished => Get(nameof(PickPublished));
    public static string InvalidPriority => Get(nameof(InvalidPriority));
    public static string AssignmentHint => Get(nameof(AssignmentHint));
    public static string DiscardPrompt => Get(nameof(DiscardPrompt));
    public static string Discard => Get(nameof(Discard));
    public static string Keep => Get(nameof(Keep));
    public static string Close => Get(nameof(Close));
    public static string Loading => Get(nameof(Loading));
    public static string LocalHint => Get(nameof(LocalHint));
    public static string NoSavedRows => Get(nameof(NoSavedRows));
    public static string ReadOnlyHint => Get(nameof(ReadOnlyHint));
    public static string NoHistory => Get(nameof(NoHistory));
    public static string PublicationAction => Get(nameof(PublicationAction));
    public static string Id => Get(nameof(Id));
    public static string RuleUnavailable => Get(nameof(RuleUnavailable));

    /// <summary>
    /// Each named kind maps to one resource text. TypeDefault reuses the Defaults heading, and
    /// AutoReplyCommand reads the AutoReply key. Any other enum value falls back to its ToString
    /// name, which is not localized: an unlisted kind called Foo would be shown as "Foo".
    /// </summary>
    public static string ScopeLabel(TemplateProducerKind kind) => kind switch
    {
        TemplateProducerKind.TypeDefault => Defaults,
        TemplateProducerKind.AccountOperation => AccountOperation,
        TemplateProducerKind.GroupRule => GroupRule,
        TemplateProducerKind.ScheduledJob => ScheduledJob,
        TemplateProducerKind.AutoReplyCommand => AutoReply,
        TemplateProducerKind.DailyEntryRule => DailyRule,
        _ => kind.ToString()
    };
}

/// <summary>
/// Being a record, two choices are equal only when both the tab and the label string match. A label
/// captured under one culture won't equal the same tab's label built after the culture changes.
/// </summary>
public sealed record TemplateTabChoice(TemplatesTab Tab, string Label);
