/*
 * Turns a raw chat message into a parsed command. It trims the text, removes one enclosing pair of
 * asterisks and maps Unicode decimal digits to ASCII. It then splits on '#': the first segment,
 * lowercased, becomes the alias, and the remaining trimmed segments become the arguments.
 */
using System.Linq;
using System.Text;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public static class AutoReplyCommandParser
{
    public static ParsedAutoReplyCommand Parse(string? input)
    {
        var raw = input ?? string.Empty;
        var normalized = StripOuterAsterisks(raw.Trim());
        normalized = NormalizeUnicodeDigits(normalized).Trim();

        var parts = normalized.Split('#');
        // An empty input splits into one empty part, so the alias is empty and there are no
        // arguments.
        var alias = parts.Length == 0 ? string.Empty : NormalizeAlias(parts[0]);
        var arguments = parts.Skip(1).Select(x => NormalizeUnicodeDigits(x.Trim())).ToArray();

        return new ParsedAutoReplyCommand(raw, normalized, alias, arguments);
    }

    public static string NormalizeAlias(string? input)
        => NormalizeUnicodeDigits(input?.Trim() ?? string.Empty).ToLowerInvariant();

    public static string NormalizeUnicodeDigits(string input)
    {
        Guard.NotNull(input, nameof(input));

        var builder = new StringBuilder(input.Length);
        foreach (var character in input)
        {
            if (!char.IsDigit(character))
            {
                builder.Append(character);
                continue;
            }

            var numericValue = char.GetNumericValue(character);
            // Only whole numeric values 0–9 are rewritten; for example, Arabic-Indic '٣' has value
            // 3 and becomes '3'.
            if (numericValue >= 0 && numericValue <= 9 && Math.Abs(numericValue - Math.Truncate(numericValue)) < double.Epsilon)
            {
                builder.Append((char)('0' + (int)numericValue));
                continue;
            }

            builder.Append(character);
        }

        return builder.ToString();
    }

    private static string StripOuterAsterisks(string text)
    {
        // Length > 1 leaves a lone "*" unchanged, and only one outer pair is removed, so "**x**"
        // becomes "*x*".
        if (text.Length > 1 && text.StartsWith("*", StringComparison.Ordinal) && text.EndsWith("*", StringComparison.Ordinal))
        {
            return text[1..^1].Trim();
        }

        return text;
    }
}
