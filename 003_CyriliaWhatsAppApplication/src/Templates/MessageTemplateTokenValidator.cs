/*
 * Finds every brace-delimited token in a template and reports those that MessageTemplatePreview
 * cannot fill, so a template is valid only when each of its tokens is a known sample key.
 */
namespace Cyrilia.WhatsApp.Application.Templates;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

public sealed record TemplateTokenValidation(
    bool IsValid,
    IReadOnlyList<string> UnknownTokens);

public static class MessageTemplateTokenValidator
{
    /// <summary>
    /// The match cannot span a line break or nested braces. "{a}{b}" gives two tokens, and "{a\nb}"
    /// gives none.
    /// </summary>
    private static readonly Regex TokenPattern = new(@"\{[^{}\r\n]+\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static TemplateTokenValidation Validate(string? text)
    {
        var known = new HashSet<string>(MessageTemplatePreview.Tokens, StringComparer.Ordinal);
        // Null text yields no matches and so is valid. A repeated unknown token is listed once, in
        // the order it first appears.
        var unknown = TokenPattern
            .Matches(text ?? string.Empty)
            .Cast<Match>()
            .Select(x => x.Value)
            .Distinct(StringComparer.Ordinal)
            .Where(x => !known.Contains(x))
            .ToArray();
        return new TemplateTokenValidation(unknown.Length == 0, unknown);
    }
}
