/*
 * Turns loosely written phone numbers into E.164 form. Normalize keeps only ASCII digits and picks
 * the country prefix by the first matching rule: plus sign, 00 prefix, Yemeni nine-digit mobile,
 * already prefixed, trunk zero, or bare local. It then checks the length and the first digit.
 * Every result keeps the original text and the extracted digits, whether or not it succeeds.
 * SplitAndNormalizeLegacy runs Normalize over each dash-separated part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Cyrilia.WhatsApp.Domain.Phones;

/// <summary>
/// The factories set E164 only on success and Error only on failure; Digits is the digit-only
/// input, not the canonical number.
/// </summary>
public sealed record PhoneNormalizationResult(
    bool Success,
    string Original,
    string? E164,
    string Digits,
    string? Error)
{
    public static PhoneNormalizationResult Invalid(string original, string digits, string error) =>
        new(false, original, null, digits, error);

    public static PhoneNormalizationResult Valid(string original, string e164, string digits) =>
        new(true, original, e164, digits, null);
}

public static class PhoneNumberNormalizer
{
    public const string YemenCallingCode = "+967";

    /// <summary>
    /// Two-digit starts accepted by IsLegacyYemeniLocalMobile.
    /// </summary>
    private static readonly string[] YemeniMobilePrefixes = ["70", "71", "73", "77", "78"];

    /// <summary>
    /// Normalizes common legacy Yemen local formats such as 0771234567,
    /// 967771234567, 00967771234567, or an already valid E.164 value.
    /// </summary>
    public static PhoneNormalizationResult Normalize(string? raw, string defaultCountryCallingCode = YemenCallingCode)
    {
        // Null input becomes an empty Original, so results never carry null there.
        var original = raw ?? string.Empty;
        var trimmed = original.Trim();
        if (trimmed.Length == 0)
        {
            return PhoneNormalizationResult.Invalid(original, string.Empty, "Phone is empty.");
        }

        // The default code is checked even when the number has its own prefix, so an invalid code
        // rejects every input.
        var cc = NormalizeCallingCode(defaultCountryCallingCode);
        if (cc is null)
        {
            return PhoneNormalizationResult.Invalid(original, string.Empty, "Default country calling code is invalid.");
        }

        // The plus is read here, before DigitsOnly strips it.
        var hasPlus = trimmed.StartsWith("+", StringComparison.Ordinal);
        var digits = DigitsOnly(trimmed);
        if (digits.Length == 0)
        {
            return PhoneNormalizationResult.Invalid(original, digits, "Phone contains no digits.");
        }

        string canonical;
        if (hasPlus)
        {
            // With a plus the digits already hold the country code: "+967 77-123-4567" gives
            // 967771234567.
            canonical = digits;
        }
        else if (digits.StartsWith("00", StringComparison.Ordinal) && digits.Length > 2)
        {
            // The 00 international prefix is dropped: 00967771234567 gives 967771234567.
            canonical = digits.Substring(2);
        }
        else if (cc == YemenCallingCode.Substring(1) && IsLegacyYemeniLocalMobile(digits))
        {
            // Only with the Yemen code: a bare nine-digit mobile such as 771234567 gets 967
            // prepended.
            canonical = cc + digits;
        }
        else if (digits.StartsWith(cc, StringComparison.Ordinal))
        {
            // Digits already starting with the code are kept, so 967771234567 is unchanged.
            canonical = digits;
        }
        else if (digits.StartsWith("0", StringComparison.Ordinal) && digits.Length > 1)
        {
            // A trunk zero is replaced by the code: 0771234567 becomes 967771234567.
            var local = digits.Substring(1);
            canonical = cc + local;
        }
        else
        {
            // Anything else is treated as local and prefixed.
            canonical = cc + digits;
        }

        // E.164 allows at most 15 digits; 8 is this code's lower bound.
        if (canonical.Length < 8 || canonical.Length > 15)
        {
            return PhoneNormalizationResult.Invalid(original, digits, "Normalized phone length is outside the supported E.164 range.");
        }

        // Catches leftovers such as +0… or 000…, since no country code starts with zero.
        if (canonical[0] == '0')
        {
            return PhoneNormalizationResult.Invalid(original, digits, "International phone cannot start with zero.");
        }

        return PhoneNormalizationResult.Valid(original, "+" + canonical, digits);
    }

    /// <summary>
    /// Splits legacy dash-joined phone values (for example "771234567-771239999")
    /// and normalizes all non-empty parts.
    /// </summary>
    public static IReadOnlyList<PhoneNormalizationResult> SplitAndNormalizeLegacy(string? legacyValue, string defaultCountryCallingCode = YemenCallingCode)
    {
        if (string.IsNullOrWhiteSpace(legacyValue))
        {
            return Array.Empty<PhoneNormalizationResult>();
        }

        // Any dash separates values, so one number written with internal dashes splits into
        // several parts; invalid parts stay in the result, in input order.
        return legacyValue!.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .Select(x => Normalize(x, defaultCountryCallingCode))
            .ToArray();
    }

    /// <summary>
    /// Yemen local mobile rule: 9 digits starting with 7, followed by a known mobile prefix.
    /// </summary>
    public static bool IsLegacyYemeniLocalMobile(string digits) =>
        digits.Length == 9 && digits[0] == '7' && YemeniMobilePrefixes.Any(prefix => digits.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>
    /// Keeps only ASCII 0–9; spaces, punctuation and non-ASCII digits are dropped.
    /// </summary>
    private static string DigitsOnly(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (ch >= '0' && ch <= '9') sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Accepts "+967", "967" or "00967" and returns the bare code, or null when it is empty, longer
    /// than three digits or starts with zero.
    /// </summary>
    private static string? NormalizeCallingCode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var digits = DigitsOnly(value!);
        if (digits.StartsWith("00", StringComparison.Ordinal)) digits = digits.Substring(2);
        if (digits.Length is < 1 or > 3 || digits[0] == '0') return null;
        return digits;
    }
}
