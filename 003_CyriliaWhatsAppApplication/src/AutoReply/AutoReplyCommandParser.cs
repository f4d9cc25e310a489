/*
 * Turns a raw chat message into a command. It trims the message, removes one pair of surrounding
 * asterisks, maps Unicode decimal digits to ASCII and splits on '#'. The first segment becomes the
 * lower-cased action and the rest become trimmed arguments; a null input is treated as empty.
 */
using System.Linq;
using System.Text;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public static class AutoReplyCommandParser
{
    public static ParsedAutoReplyCommand Parse(string? input)
    {
        string rawMessage = input ?? string.Empty;
        string text = StripOuterAsterisks(rawMessage.Trim());
        text = NormalizeUnicodeDigits(text).Trim();
        string[] tokens = text.Split('#');
        // Example: "*Statement#٣٠*" gives text "Statement#30", action "statement" and arguments
        // ["30"]; input without '#' yields no arguments.
        string action = tokens.Length == 0 ? string.Empty : NormalizeAlias(tokens[0]);
        string[] arguments = tokens.Skip(1)
            .Select(argument => NormalizeUnicodeDigits(argument.Trim()))
            .ToArray();

        return new ParsedAutoReplyCommand(rawMessage, text, action, arguments);
    }

    public static string NormalizeAlias(string? input)
    {
        // Null or whitespace gives an empty alias, so aliases compare case-insensitively and
        // digit-script-insensitively against parsed actions.
        return NormalizeUnicodeDigits(input?.Trim() ?? string.Empty).ToLowerInvariant();
    }

    public static string NormalizeUnicodeDigits(string input)
    {
        Guard.NotNull(input, nameof(input));
        StringBuilder builder = new StringBuilder(input.Length);

        foreach (char character in input)
        {
            if (!char.IsDigit(character))
            {
                builder.Append(character);
                continue;
            }

            double value = char.GetNumericValue(character);
            // Only whole values 0–9 are rewritten, so '٣' (value 3) becomes '3', while digit
            // characters outside that range pass through unchanged.
            bool isDecimalDigit = value >= 0 && value <= 9 && Math.Abs(value - Math.Truncate(value)) < double.Epsilon;
            builder.Append(isDecimalDigit ? (char)('0' + (int)value) : character);
        }

        return builder.ToString();
    }

    private static string StripOuterAsterisks(string text)
    {
        // Requiring length above one keeps a lone "*" intact; only the outermost pair is removed,
        // and the inner text is re-trimmed.
        return text.Length > 1 && text.StartsWith("*", StringComparison.Ordinal) && text.EndsWith("*", StringComparison.Ordinal)
            ? text[1..^1].Trim()
            : text;
    }
}

public sealed record AutoReplyDocumentResponse(
    string Caption,
    long? DocumentTemplateVersionId,
    string FileName,
    string ContentType,
    byte RenderFormat,
    byte[] Bytes,
    byte[] ContentHash);
