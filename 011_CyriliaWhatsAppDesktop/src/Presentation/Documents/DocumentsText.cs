/*
 * Supplies the localized user-interface strings for the documents screen from a resource table
 * embedded in this assembly. Each property looks up the key of the same name for the current UI
 * culture on every read, so a change of UI culture shows up the next time a binding reads the
 * value. A key missing from the resources throws instead of returning null, so a forgotten entry
 * surfaces as an exception rather than as blank text on screen.
 */
using System.Globalization;
using System.Resources;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Documents;

public static class DocumentsText
{
    /// <summary>
    /// The base name must match the namespace-qualified name of the embedded resources; when the
    /// current culture lacks a key, ResourceManager falls back through parent cultures to the
    /// neutral resources.
    /// </summary>
    private static readonly ResourceManager Resources = new(
        "Cyrilia.WhatsApp.Desktop.Presentation.Documents.DocumentsStrings",
        typeof(DocumentsText).Assembly);

    /// <summary>
    /// GetString returns null only when no culture in the fallback chain has the key; the throw
    /// turns that into an exception naming the missing key.
    /// </summary>
    private static string Get(string key) =>
        Resources.GetString(key, CultureInfo.CurrentUICulture) ??
        throw new MissingManifestResourceException($"Missing document text: {key}");
    /// <summary>
    /// Nothing is cached here, so each read repeats the resource lookup for whichever UI culture is
    /// current at that moment.
    /// </summary>
    public static string Title => Get("Title");
    public static string Subtitle => Get("Subtitle");
    public static string Refresh => Get("Refresh");
    public static string New => Get("New");
    public static string Search => Get("Search");
    public static string Name => Get("Name");
    public static string Code => Get("Code");
    public static string Report => Get("Report");
    public static string Revision => Get("Revision");
    public static string Enabled => Get("Enabled");
    public static string Advanced => Get("Advanced");
    public static string Definition => Get("Definition");
    public static string ReadOnly => Get("ReadOnly");
    public static string Validate => Get("Validate");
    public static string Valid => Get("Valid");
    public static string Save => Get("Save");
    public static string SaveHint => Get("SaveHint");
    public static string Revert => Get("Revert");
    public static string Close => Get("Close");
    public static string Notes => Get("Notes");
    public static string Preview => Get("Preview");
    public static string GeneratePreview => Get("GeneratePreview");
    public static string PreviewHint => Get("PreviewHint");
    public static string NoPreview => Get("NoPreview");
    public static string NoSelection => Get("NoSelection");
    public static string Empty => Get("Empty");
    public static string NoMatches => Get("NoMatches");
    public static string NoHistory => Get("NoHistory");
    public static string InvalidCode => Get("InvalidCode");
    public static string NameRequired => Get("NameRequired");
    public static string InvalidReport => Get("InvalidReport");
    public static string InvalidDefinition => Get("InvalidDefinition");
    public static string InvalidJson => Get("InvalidJson");
    public static string Tokens => Get("Tokens");
    public static string StableCode => Get("StableCode");
    public static string DiscardPrompt => Get("DiscardPrompt");
    public static string Discard => Get("Discard");
    public static string Keep => Get("Keep");
    public static string Templates => Get("Templates");
    public static string Metadata => Get("Metadata");
    public static string NoSavedRevision => Get("NoSavedRevision");
    public static string PermissionDenied => Get("PermissionDenied");
    public static string CurrentDefinition => Get("CurrentDefinition");
    public static string DefinitionHint => Get("DefinitionHint");
    public static string PreviewFromDraft => Get("PreviewFromDraft");
    public static string Loading => Get("Loading");
    public static string LoadedStatus => Get("LoadedStatus");
    public static string NewStatus => Get("NewStatus");
    public static string EditingStatus => Get("EditingStatus");
    public static string ConflictStatus => Get("ConflictStatus");
    public static string SaveFailedStatus => Get("SaveFailedStatus");
    public static string SavedStatus => Get("SavedStatus");
    public static string SavedRefreshStatus => Get("SavedRefreshStatus");
    public static string SaveErrorStatus => Get("SaveErrorStatus");
    public static string LoadErrorStatus => Get("LoadErrorStatus");
    public static string PreviewReadyStatus => Get("PreviewReadyStatus");
    public static string PreviewErrorStatus => Get("PreviewErrorStatus");
    public static string RetryHint => Get("RetryHint");
    public static string Unsaved => Get("Unsaved");
    public static string RevisionPendingRefresh => Get("RevisionPendingRefresh");
    public static string ExpandPreview => Get("ExpandPreview");
    public static string FullPreviewHint => Get("FullPreviewHint");
}
