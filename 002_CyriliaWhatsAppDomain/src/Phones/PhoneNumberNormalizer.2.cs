/*
 * Turns free-form phone text into a plus sign followed by 8 to 15 digits. Normalize keeps only
 * ASCII digits and then picks the first country-code rule that matches. The rules are checked in
 * this order: a leading plus, a 00 prefix, a bare Yemeni mobile, digits already carrying the
 * default code, or a local number. Failures come back as invalid results with a message.
 * SplitAndNormalizeLegacy normalizes each hyphen-separated piece of a stored value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Cyrilia.WhatsApp.Domain.Phones
{
    /// <summary>
    /// Normalizes Yemeni legacy and international phone values into international form with a leading plus sign.
    /// </summary>
    public static class PhoneNumberNormalizer
    {
        public const string YemenCallingCode = "+967";

        public static PhoneNormalizationResult Normalize(
            string? raw,
            string defaultCountryCallingCode = YemenCallingCode)
        {
            string source = raw ?? string.Empty;
            string trimmed = source.Trim();

            if (trimmed.Length == 0)
            {
                return PhoneNormalizationResult.Invalid(source, string.Empty, "Phone is empty.");
            }

            // "+967" reduces to "967"; a bad code fails any non-empty input.
            string? defaultCode = NormalizeCallingCode(defaultCountryCallingCode);

            if (defaultCode is null)
            {
                return PhoneNormalizationResult.Invalid(source, string.Empty, "Default country calling code is invalid.");
            }

            // Read before extracting digits, because DigitsOnly drops the plus.
            bool hasExplicitInternationalMarker =
                trimmed.StartsWith("+", StringComparison.Ordinal);

            string digits = DigitsOnly(trimmed);

            if (digits.Length == 0)
            {
                return PhoneNormalizationResult.Invalid(source, digits, "Phone contains no digits.");
            }

            string national;

            if (hasExplicitInternationalMarker)
            {
                // With a plus the digits already hold the country code: "+967 77-123-4567" gives
                // "967771234567".
                national = digits;
            }
            else if (digits.StartsWith("00", StringComparison.Ordinal) && digits.Length > 2)
            {
                // "00967771234567" becomes "967771234567"; a bare "00" falls through to later
                // rules.
                national = digits.Substring(2);
            }
            else if (defaultCode == "967" && IsLegacyYemeniLocalMobile(digits))
            {
                // Only with default code 967: a nine-digit mobile starting 70, 71, 73, 77 or 78
                // gets 967 prefixed, so "771234567" becomes "967771234567".
                national = defaultCode + digits;
            }
            else if (digits.StartsWith(defaultCode, StringComparison.Ordinal))
            {
                national = digits;
            }
            else
            {
                // One leading zero is dropped and the code prepended: "01234567" becomes
                // "9671234567".
                string local = digits.StartsWith("0", StringComparison.Ordinal) && digits.Length > 1
                    ? digits.Substring(1)
                    : digits;

                national = defaultCode + local;
            }

            if (national.Length < 8 || national.Length > 15)
            {
                return PhoneNormalizationResult.Invalid(source, digits, "Normalized phone length is outside the supported E.164 range.");
            }

            // Catches a zero left after a prefix, as "0001234567" leaves "01234567".
            if (national[0] == '0')
            {
                return PhoneNormalizationResult.Invalid(source, digits, "International phone cannot start with zero.");
            }

            return PhoneNormalizationResult.Valid(source, "+" + national, digits);
        }

        /// <summary>
        /// Pieces are normalized independently and in order, so results can mix valid and invalid;
        /// a hyphen inside one number splits it too.
        /// </summary>
        public static IReadOnlyList<PhoneNormalizationResult> SplitAndNormalizeLegacy(
            string? legacyValue,
            string defaultCountryCallingCode = YemenCallingCode)
        {
            if (string.IsNullOrWhiteSpace(legacyValue))
            {
                return Array.Empty<PhoneNormalizationResult>();
            }

            return legacyValue
                .Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length > 0)
                .Select(x => Normalize(x, defaultCountryCallingCode))
                .ToArray();
        }

        public static bool IsLegacyYemeniLocalMobile(string digits)
        {
            // All listed prefixes start with 7, so this rejects most input early; "721234567"
            // still fails the scan.
            if (digits.Length != 9 || digits[0] != '7')
            {
                return false;
            }

            return YemeniMobilePrefixes.Any(prefix =>
                digits.StartsWith(prefix, StringComparison.Ordinal));
        }

        /// <summary>
        /// Keeps ASCII 0-9 only; Arabic-Indic digits are dropped like punctuation.
        /// </summary>
        private static string DigitsOnly(string value)
        {
            var builder = new StringBuilder(value.Length);

            foreach (char ch in value)
            {
                if (ch >= '0' && ch <= '9')
                {
                    builder.Append(ch);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// "00967" and "+967" give "967"; blank text, over three digits or a leading zero give
        /// null.
        /// </summary>
        private static string? NormalizeCallingCode(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            string digits = DigitsOnly(value);

            if (digits.StartsWith("00", StringComparison.Ordinal))
            {
                digits = digits.Substring(2);
            }

            if (digits.Length is < 1 or > 3 || digits[0] == '0')
            {
                return null;
            }

            return digits;
        }

        private static readonly string[] YemeniMobilePrefixes =
        {
            "70",
            "71",
            "73",
            "77",
            "78"
        };
    }
}
