/*
 * Turns each Serilog event into one JSON line with secrets, personal data and message content
 * masked. Format first passes every property through SanitizeProperty, which redacts by normalized
 * property name and otherwise scrubs string scalars with SanitizeInline's regex passes, recursing
 * into sequences, structures and dictionaries. The message is rendered from those sanitized values
 * and scrubbed again. Exceptions become a sanitized chain of texts. ToSerializable flattens the
 * values into plain objects for System.Text.Json. The fixed keys @t, @l, @mt, @m and @x are
 * written first, so a property with one of those names overwrites them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;
using Cyrilia.WhatsApp.Compatibility;
using Serilog.Events;
using Serilog.Formatting;

namespace Cyrilia.WhatsApp.Observability;

/// <summary>Formats sanitized Serilog events as single-line JSON records.</summary>
public sealed class RedactingJsonFormatter : ITextFormatter
{
    private const string Redacted = "[REDACTED]";
    private const string ContentRedacted = "[CONTENT REDACTED]";
    private const int MaximumExceptionMessageLength = 2048;
    /// <summary>
    /// Matches the word Bearer and the token after it; the replacement keeps the scheme word and
    /// masks only the token.
    /// </summary>
    private static readonly Regex BearerPattern = new Regex(
        @"\bBearer\s+[A-Za-z0-9._~+/=-]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Matches a secret-like key, then = or :, then a value that runs up to a semicolon, whitespace
    /// or comma. The replacement always uses "=", so "Pwd: abc;x=1" becomes "Pwd=[REDACTED];x=1".
    /// </summary>
    private static readonly Regex ConnectionSecretPattern = new Regex(
        @"\b(Password|Passwd|Pwd|Secret|Access[ _-]?Token|Refresh[ _-]?Token|Api[ _-]?Key|Authorization)\s*(?:=|:)\s*[^;\s,]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Matches three dot-separated base64url segments whose first begins with eyJ.
    /// </summary>
    private static readonly Regex JwtPattern = new Regex(
        @"\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\b",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Matches an optional + or 00 and then 9 to 20 characters of digits, spaces, parentheses, dots
    /// and hyphens, starting and ending with a digit. Plain numbers such as 123456789 also match.
    /// </summary>
    private static readonly Regex PhonePattern = new Regex(
        @"(?<![A-Za-z0-9])(?:\+|00)?\d[\d\s().-]{7,18}\d(?![A-Za-z0-9])",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);
    private static readonly Regex EmailPattern = new Regex(
        @"(?<![\w.+-])[\w.+-]+@[\w.-]+\.[A-Za-z]{2,}(?![\w.-])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <inheritdoc />
    public void Format(LogEvent logEvent, TextWriter output)
    {
        Guard.NotNull(logEvent, nameof(logEvent));
        Guard.NotNull(output, nameof(output));

        // Properties are sanitized before rendering, so values inserted into the message are
        // already redacted.
        var properties = logEvent.Properties.ToDictionary(
            pair => pair.Key,
            pair => SanitizeProperty(pair.Key, pair.Value),
            StringComparer.Ordinal);

        using var writer = new StringWriter(CultureInfo.InvariantCulture);
        // The sanitized dictionary supplies the values; the rendered text is then scrubbed again
        // at @m to catch literal text in the template itself.
        logEvent.MessageTemplate.Render(properties, writer);
        var serialized = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["@t"] = logEvent.Timestamp.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
            ["@l"] = logEvent.Level.ToString(),
            ["@mt"] = SanitizeInline(logEvent.MessageTemplate.Text),
            ["@m"] = SanitizeInline(writer.ToString())
        };

        if (logEvent.Exception is not null)
        {
            serialized["@x"] = SafeException(logEvent.Exception);
        }

        foreach (var property in properties)
        {
            serialized[property.Key] = ToSerializable(property.Value);
        }

        // The serializer escapes line breaks inside strings, so each event stays on exactly one
        // output line.
        output.WriteLine(JsonSerializer.Serialize(serialized));
    }

    private static LogEventPropertyValue SanitizeProperty(string name, LogEventPropertyValue value)
    {
        // The name check comes before any type check, so a matching name replaces the whole value,
        // even a nested structure, with a single marker.
        if (IsSecretName(name) || IsPersonalName(name))
        {
            return new ScalarValue(Redacted);
        }

        if (IsContentName(name))
        {
            return new ScalarValue(ContentRedacted);
        }

        switch (value)
        {
            // Only string scalars are scrubbed; numbers and other scalar types pass through
            // unchanged.
            case ScalarValue scalar when scalar.Value is string text:
                return new ScalarValue(SanitizeInline(text));
            case SequenceValue sequence:
                // Each element is checked under the sequence's own name.
                return new SequenceValue(sequence.Elements.Select(element => SanitizeProperty(name, element)));
            case StructureValue structure:
                // Each member is checked under its own name, so a Password member nested inside a
                // User object is still redacted. The type tag is kept.
                return new StructureValue(
                    structure.Properties.Select(property => new LogEventProperty(
                        property.Name,
                        SanitizeProperty(property.Name, property.Value))),
                    structure.TypeTag);
            case DictionaryValue dictionary:
                // The key's text acts as the name, and a null key falls back to the container's
                // name.
                return new DictionaryValue(
                    dictionary.Elements.Select(pair => new KeyValuePair<ScalarValue, LogEventPropertyValue>(
                        pair.Key,
                        SanitizeProperty(pair.Key.Value?.ToString() ?? name, pair.Value))));
            default:
                return value;
        }
    }

    /// <summary>
    /// Unwraps Serilog values into raw scalars, arrays and string-keyed dictionaries. Dictionary
    /// keys that convert to the same text make ToDictionary throw. Unknown value kinds fall back to
    /// ToString.
    /// </summary>
    private static object? ToSerializable(LogEventPropertyValue value)
    {
        return value switch
        {
            ScalarValue scalar => scalar.Value,
            SequenceValue sequence => sequence.Elements.Select(ToSerializable).ToArray(),
            StructureValue structure => structure.Properties.ToDictionary(
                property => property.Name,
                property => ToSerializable(property.Value),
                StringComparer.Ordinal),
            DictionaryValue dictionary => dictionary.Elements.ToDictionary(
                pair => Convert.ToString(pair.Key.Value, CultureInfo.InvariantCulture) ?? string.Empty,
                pair => ToSerializable(pair.Value),
                StringComparer.Ordinal),
            _ => value.ToString()
        };
    }

    private static bool IsSecretName(string name)
    {
        // Normalize makes "api_key", "Api-Key" and "APIKEY" all compare as "apikey". Only "pwd"
        // needs an exact match.
        var normalized = Normalize(name);
        return normalized.Contains("password")
            || normalized.Contains("passwd")
            || normalized is "pwd"
            || normalized.Contains("secret")
            || normalized.Contains("token")
            || normalized.Contains("authorization")
            || normalized.Contains("connectionstring")
            || normalized.Contains("credential")
            || normalized.Contains("apikey");
    }

    private static bool IsContentName(string name)
    {
        var normalized = Normalize(name);
        // The short words must match exactly, so "text" is redacted but "contextId" is not.
        return normalized is "text" or "content" or "caption" or "payload" or "base64" or "bytes"
            || normalized.Contains("messagebody")
            || normalized.Contains("messagetext")
            || normalized.Contains("whatsappmessage")
            || normalized is "rawresponse" or "rawproviderresponse" or "providerresponsebody"
            || normalized.Contains("variables")
            || normalized.Contains("filecontent")
            || normalized.Contains("attachment");
    }

    private static bool IsPersonalName(string name)
    {
        var normalized = Normalize(name);
        return normalized.Contains("phone")
            || normalized.Contains("mobile")
            || normalized is "recipient" or "sender" or "email" or "username"
            || normalized.Contains("customername")
            || normalized.Contains("contactname")
            || normalized.Contains("displayname");
    }

    private static string Normalize(string name)
    {
        // Keeps only letters and digits and lower-cases them invariantly: "Customer_Name" becomes
        // "customername".
        return new string(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    private static string SanitizeInline(string value)
    {
        // Order matters. "Authorization: Bearer xyz" first becomes "Authorization: Bearer
        // [REDACTED]". The next pass then turns it into "Authorization=[REDACTED] [REDACTED]".
        // Emails are replaced before phones so digits inside an address are not matched
        // separately.
        var withoutSecrets = BearerPattern.Replace(value, "Bearer " + Redacted);
        withoutSecrets = ConnectionSecretPattern.Replace(withoutSecrets, match => match.Groups[1].Value + "=" + Redacted);
        withoutSecrets = JwtPattern.Replace(withoutSecrets, Redacted);
        withoutSecrets = EmailPattern.Replace(withoutSecrets, Redacted);
        return PhonePattern.Replace(withoutSecrets, Redacted);
    }

    private static string SafeException(Exception exception)
    {
        var parts = new List<string>();
        // Only the InnerException chain is followed, from the outermost exception inward.
        for (var ex = exception; ex is not null; ex = ex.InnerException)
        {
            // HResult is written as eight uppercase hex digits. A null stack trace becomes a
            // placeholder before scrubbing.
            parts.Add(ex.GetType().FullName
                + " HResult=0x" + ex.HResult.ToString("X8", CultureInfo.InvariantCulture)
                + " Message=" + SafeExceptionMessage(ex.Message) + Environment.NewLine
                + SanitizeInline(ex.StackTrace ?? "<no stack trace>"));
        }

        return string.Join(Environment.NewLine + "-- inner exception --" + Environment.NewLine, parts);
    }

    private static string SafeExceptionMessage(string? message)
    {
        if (message is null || string.IsNullOrWhiteSpace(message))
        {
            return "<no message>";
        }

        var sanitized = SanitizeInline(message);
        // Truncation happens after sanitizing, so a cut can never expose part of a secret. A
        // 3000-character message keeps 2048 characters plus the suffix.
        return sanitized.Length <= MaximumExceptionMessageLength
            ? sanitized
            : sanitized.Substring(0, MaximumExceptionMessageLength) + "... [TRUNCATED]";
    }
}
