/*
 * Parses a JSON page design, checks its output format, canvas size, font sizes and placeholder
 * tokens, then uses it to fill a structured document's title, subtitle and footer and to build
 * render options. Apply and Options do no checks of their own, so a design should pass
 * ParseAndValidate first.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Cyrilia.WhatsApp.Application.Rendering;

public static class DocumentDesignerDefinitionCodec
{
    private static readonly HashSet<string> AllowedTokens = new(StringComparer.Ordinal) { "CompanyName", "BusinessDate", "AccountName", "AccountNumber", "Caption" };
    private static readonly Regex TokenPattern = new("\\{([A-Za-z][A-Za-z0-9]*)\\}", RegexOptions.Compiled);
    private static readonly JsonSerializerOptions JsonOptions = new(){WriteIndented=true,PropertyNameCaseInsensitive=true};

    public static DocumentDesignerDefinition ParseAndValidate(string text)
    {
        if(string.IsNullOrWhiteSpace(text)||text.Length>65_536) throw new ArgumentException("Document definition must be 1..65536 characters.");
        // The JSON literal null deserializes to null and is reported as a FormatException.
        // Property names match regardless of case.
        var design=JsonSerializer.Deserialize<DocumentDesignerDefinition>(text,JsonOptions)??throw new FormatException("Document definition JSON is empty.");
        if(!Enum.IsDefined(typeof(RenderOutputFormat),design.Format)) throw new ArgumentException("Unsupported document output format.");
        // Bounds are inclusive, so a width of 400 or 4096 passes and 399 fails.
        if(string.IsNullOrWhiteSpace(design.FontFamily)||design.PixelWidth is < 400 or >4096||design.PixelHeight is < 400 or >8192) throw new ArgumentException("Invalid document font or canvas dimensions.");
        if(design.TitleFontSize is < 8 or >120||design.HeadingFontSize is < 8 or >100||design.BodyFontSize is < 8 or >80) throw new ArgumentException("Invalid document font sizes.");
        // Null fields are scanned as empty. A title of "{CompanyName} report" passes, while
        // "{Foo}" throws. A brace group starting with a digit, such as "{1x}", is not a token and
        // stays as plain text.
        foreach(var match in new[]{design.Title,design.Subtitle,design.Footer}.SelectMany(v=>TokenPattern.Matches(v??""))) if(!AllowedTokens.Contains(match.Groups[1].Value)) throw new ArgumentException("Unknown document token: "+match.Value);
        return design;
    }
    public static string Serialize(DocumentDesignerDefinition value)=>JsonSerializer.Serialize(value,JsonOptions);
    public static StructuredDocument Apply(DocumentDesignerDefinition design,StructuredDocument document,IReadOnlyDictionary<string,string> values)=>document with{Title=Expand(design.Title,values)??document.Title,Subtitle=Expand(design.Subtitle,values)??document.Subtitle,Footer=Expand(design.Footer,values)??document.Footer};
    /// <summary>
    /// Margin and line spacing are fixed at 54 and 12 and do not come from the stored
    /// design.
    /// </summary>
    public static DocumentRenderOptions Options(DocumentDesignerDefinition d)=>new(d.Format,d.PixelWidth,d.PixelHeight,d.FontFamily,d.TitleFontSize,d.HeadingFontSize,d.BodyFontSize,Margin:54,LineSpacing:12);
    /// <summary>
    /// Blank text yields null, so Apply keeps the document's own value. A token with no entry in
    /// values stays literal, so "{Caption}" survives unchanged.
    /// </summary>
    private static string? Expand(string? text,IReadOnlyDictionary<string,string> values)=>string.IsNullOrWhiteSpace(text)?null:TokenPattern.Replace(text,m=>values.TryGetValue(m.Groups[1].Value,out var value)?value:m.Value);
}

/// <summary>
/// Derives from InvalidOperationException, so handlers for that type also catch it.
/// </summary>
public sealed class DocumentOverflowException : InvalidOperationException { public DocumentOverflowException():base("المستند يتجاوز مساحة التصميم؛ اختر تصميمًا أوسع أو استخدم قالب Belritra PDF. لم يُقص المحتوى.") { } }
