/*
 * Checks a JSON document design, writes it back as indented JSON, overlays its token-expanded
 * title, subtitle and footer onto a structured document, and turns its format, canvas and font
 * settings into render options. Tokens are checked only in ParseAndValidate, so a definition that
 * passed it carries only the five listed token names into Apply.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Cyrilia.WhatsApp.Application.Rendering;

public static class DocumentDesignerDefinitionCodec
{
    private static readonly HashSet<string> AllowedTokens = new(StringComparer.Ordinal)
    {
        "CompanyName", "BusinessDate", "AccountName", "AccountNumber", "Caption"
    };
    /// <summary>
    /// A token is a letter followed by letters or digits inside braces, such as "{AccountName}";
    /// text such as "{1x}" does not match, so validation and expansion both leave it as written.
    /// </summary>
    private static readonly Regex TokenPattern = new(@"\{([A-Za-z][A-Za-z0-9]*)\}", RegexOptions.Compiled);
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static DocumentDesignerDefinition ParseAndValidate(string text)
    {
        // The length limit is checked before deserializing, so oversized input is refused without
        // being parsed.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 65536)
            throw new ArgumentException("Document definition must be 1..65536 characters.");
        var value = JsonSerializer.Deserialize<DocumentDesignerDefinition>(text, JsonOptions)
                    ?? throw new FormatException("Document definition JSON is empty.");
        if (!Enum.IsDefined(typeof(RenderOutputFormat), value.Format)) throw new ArgumentException("Unsupported document output format.");
        // The bounds are inclusive: a width of 400 or 4096 passes, while 399 or 4097 is refused.
        if (string.IsNullOrWhiteSpace(value.FontFamily) || value.PixelWidth is < 400 or > 4096 || value.PixelHeight is < 400 or > 8192)
            throw new ArgumentException("Invalid document font or canvas dimensions.");
        if (value.TitleFontSize is < 8 or > 120 || value.HeadingFontSize is < 8 or > 100 || value.BodyFontSize is < 8 or > 80)
            throw new ArgumentException("Invalid document font sizes.");
        // A null part is matched as an empty string and so passes.
        foreach (var part in new[] { value.Title, value.Subtitle, value.Footer })
            foreach (Match match in TokenPattern.Matches(part ?? ""))
                if (!AllowedTokens.Contains(match.Groups[1].Value))
                    throw new ArgumentException("Unknown document token: " + match.Value);
        return value;
    }

    public static string Serialize(DocumentDesignerDefinition value)
        => JsonSerializer.Serialize(value, JsonOptions);

    /// <summary>
    /// The document is copied with a `with` expression; a blank design field keeps the document's
    /// own value, and any other design field replaces it after expansion.
    /// </summary>
    public static StructuredDocument Apply(
        DocumentDesignerDefinition design,
        StructuredDocument document,
        IReadOnlyDictionary<string, string> values)
        => document with
        {
            Title = Expand(design.Title, values) ?? document.Title,
            Subtitle = Expand(design.Subtitle, values) ?? document.Subtitle,
            Footer = Expand(design.Footer, values) ?? document.Footer
        };

    public static DocumentRenderOptions Options(DocumentDesignerDefinition d)
        => new(d.Format, d.PixelWidth, d.PixelHeight, d.FontFamily,
            d.TitleFontSize, d.HeadingFontSize, d.BodyFontSize, 54f, 12f, false);

    private static string? Expand(string? text, IReadOnlyDictionary<string, string> values)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Unknown tokens stay in the text: with CompanyName mapped to "North", "{CompanyName}
        // {Foo}" becomes "North {Foo}".
        return TokenPattern.Replace(text, m => values.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);
    }
}
