/*
 * Records for saving a new document template version, for the outcome of that save with its
 * success and concurrency-conflict flags and resulting identifiers, and for a resolved template
 * version holding its version number and parsed designer definition.
 */
namespace Cyrilia.WhatsApp.Application.Rendering;

public sealed record SaveDocumentTemplateVersionCommand(
    long? DocumentTemplateId,
    string TemplateCode,
    string DisplayName,
    bool IsEnabled,
    string ReportCode,
    string DefinitionText,
    string OperatorName,
    string? ChangeNotes,
    byte[]? ExpectedTemplateRowVersion);

public sealed record DocumentTemplateMutationResult(
    bool Succeeded,
    bool ConcurrencyConflict,
    long? DocumentTemplateId,
    long? DocumentTemplateVersionId,
    int? VersionNo,
    string? ErrorCode);

public sealed record ResolvedDocumentTemplate(
    long DocumentTemplateVersionId,
    int VersionNo,
    DocumentDesignerDefinition Definition);
