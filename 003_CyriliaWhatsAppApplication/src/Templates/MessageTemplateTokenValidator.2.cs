/*
 * Finds every brace-delimited token in template text and reports the ones that are not sample
 * placeholders known to MessageTemplatePreview.
 */
using System.Text.RegularExpressions;

namespace Cyrilia.WhatsApp.Application.Templates;

public static class MessageTemplateTokenValidator
{
    /// <summary>
    /// Matches a brace pair holding no braces or line breaks, so in "{a{b}" only "{b}" is captured.
    /// </summary>
    private static readonly Regex TokenPattern = new(@"\{[^{}\r\n]+\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static TemplateTokenValidation Validate(string text)
    {
        var known = new HashSet<string>(MessageTemplatePreview.Tokens, StringComparer.Ordinal);
        var unknown = TokenPattern.Matches(text ?? string.Empty)
            .Cast<Match>()
            .Select(x => x.Value)
            .Distinct(StringComparer.Ordinal)
            .Where(x => !known.Contains(x))
            .ToArray();
        // For "{x} {x}" with "{x}" unknown, the result is invalid and lists "{x}" once.
        return new TemplateTokenValidation(unknown.Length == 0, unknown);
    }
}
