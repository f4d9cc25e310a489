namespace Cyrilia.WhatsApp.Application.Rendering;

/// <summary>
/// One template catalog entry with its enabled flag, optional active-version details and a
/// row-version byte array.
/// </summary>
public sealed record DocumentTemplateCatalogItem(
    long DocumentTemplateId, string TemplateCode, string DisplayName, bool IsEnabled,
    long? ActiveVersionId, int? ActiveVersionNo, string? ReportCode, string? DefinitionText,
    byte[] RowVersion);
