/*
 * Captures and restores the editable fields of a DocumentsViewModel as a value record, and
 * validates those same fields before a draft is accepted. Validation returns a user-facing message
 * for the first rule that fails.
 */
using Cyrilia.WhatsApp.Application.Rendering;
using Cyrilia.WhatsApp.Desktop.ViewModels;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Cyrilia.WhatsApp.Desktop.Presentation.Documents;

/// <summary>Immutable draft comparison basis. Selection/editor navigation is deliberately outside it.</summary>
internal sealed record DocumentDraftSnapshot(
    string Code,string Name,string Report,string Definition,string Notes,bool Enabled)
{
    /// <summary>
    /// Record equality compares all six values, so two captures are equal exactly when no field
    /// differs.
    /// </summary>
    public static DocumentDraftSnapshot Capture(DocumentsViewModel model)=>
        new(model.TemplateCode,model.DisplayName,model.ReportCode,model.DefinitionText,model.ChangeNotes,model.IsEnabled);
    public void Apply(DocumentsViewModel model){model.TemplateCode=Code;model.DisplayName=Name;model.ReportCode=Report;model.DefinitionText=Definition;model.ChangeNotes=Notes;model.IsEnabled=Enabled;}
}

internal static class DocumentDraftValidation
{
    public static string? Error(DocumentsViewModel model)
    {
        // The code must be a letter followed by 2 to 119 letters, digits, '_', '.' or '-', so its
        // total length is 3 to 120; "ab" fails and "a.b" passes.
        if(string.IsNullOrWhiteSpace(model.TemplateCode)||!Regex.IsMatch(model.TemplateCode,"^[A-Za-z][A-Za-z0-9_.-]{2,119}$"))return DocumentsText.InvalidCode;
        if(string.IsNullOrWhiteSpace(model.DisplayName))return DocumentsText.NameRequired;
        if(string.IsNullOrWhiteSpace(model.ReportCode)||model.ReportCode.Length>120)return DocumentsText.InvalidReport;
        // The definition is parsed only once the plain fields pass.
        return DefinitionError(model.DefinitionText);
    }
    public static string DefinitionError(string text)
    {
        try{DocumentDesignerDefinitionCodec.ParseAndValidate(text);return string.Empty;}
        catch(JsonException exception){return string.Format(CultureInfo.CurrentCulture,DocumentsText.InvalidJson,(exception.LineNumber??0)+1);}
        catch(Exception exception)when(exception is ArgumentException or FormatException){return DocumentsText.InvalidDefinition;}
    }
}
