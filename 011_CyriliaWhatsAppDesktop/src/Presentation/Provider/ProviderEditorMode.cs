namespace Cyrilia.WhatsApp.Desktop.Presentation.Provider;

/// <summary>The localized provider page has one modal surface at a time.</summary>
public enum ProviderEditorMode
{
    /// <summary>
    /// None is the default value and means no modal surface is open.
    /// </summary>
    None,
    Connection,
    CreateSession,
    Route
}
