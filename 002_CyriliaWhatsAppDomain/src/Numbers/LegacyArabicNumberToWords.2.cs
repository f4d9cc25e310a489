/*
 * Turns a decimal or invariant-culture numeric text into Arabic words. Read validates and trims
 * the text and reads any digits after the point through ReadFraction. It then drops the sign,
 * truncates and left-pads the integer part to whole three-digit groups, and reads each group with
 * ReadThreeDigits from the highest degree down. Non-empty group texts are joined with the
 * conjunction, and the fraction text is appended last. ReadFraction calls Read again for numerator
 * and denominator, and neither holds a point, so the recursion stops there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Cyrilia.WhatsApp.Domain.Numbers
{
    /// <summary>
    /// Reads numbers as classical Arabic words.
    /// </summary>
    /// <remarks>
    /// Ones are placed before tens, scale words are applied per three-digit group,
    /// a fraction of 5 is read as <c>نصف</c>, 25 as <c>ربع</c>, and any other
    /// fraction as digits + <c>من</c> + 10^n.
    /// </remarks>
    public static class LegacyArabicNumberToWords
    {
        /// <summary>
        /// Indexed by the hundreds digit; index 0 is empty so a zero hundreds digit adds no
        /// segment.
        /// </summary>
        private static readonly string[] Hundreds =
        {
            "",
            "مائة",
            "مائتين",
            "ثلاثمائة",
            "أربعمائة",
            "خمسمائة",
            "ستمائة",
            "سبعمائة",
            "ثمانمائة",
            "تسعمائة"
        };

        /// <summary>
        /// Indexed by the tens digit; 0 and 1 are empty because a tens digit of 1 is read from
        /// Teens.
        /// </summary>
        private static readonly string[] Tens =
        {
            "",
            "",
            "عشرون",
            "ثلاثون",
            "أربعون",
            "خمسون",
            "ستون",
            "سبعون",
            "ثمانون",
            "تسعون"
        };

        /// <summary>
        /// Indexed by the ones digit when the tens digit is 1, so "015" reads Teens[5].
        /// </summary>
        private static readonly string[] Teens =
        {
            "عشرة",
            "أحد عشر",
            "إثنا عشر",
            "ثلاثة عشر",
            "أربعة عشر",
            "خمسة عشر",
            "ستة عشر",
            "سبعة عشر",
            "ثمانية عشر",
            "تسعة عشر"
        };

        private static readonly string[] Ones =
        {
            "",
            "واحد",
            "إثنان",
            "ثلاثة",
            "أربعة",
            "خمسة",
            "ستة",
            "سبعة",
            "ثمانية",
            "تسعة"
        };

        /// <summary>
        /// Scale word per group degree, 2 for thousands up to 6; 0 and 1 are empty since the lowest
        /// group takes none.
        /// </summary>
        private static readonly string[] DegreeOne =
        {
            "",
            "",
            "ألف",
            "مليون",
            "مليار",
            "بليون",
            "ترليون"
        };

        /// <summary>
        /// Dual scale forms, used when a higher group reads exactly two, so 2000 yields
        /// DegreeTwo[2] alone.
        /// </summary>
        private static readonly string[] DegreeTwo =
        {
            "",
            "",
            "ألفين",
            "مليونين",
            "مليارين",
            "بليونين",
            "ترليونين"
        };

        /// <summary>
        /// The invariant text keeps the decimal's scale, so 1.50m arrives as "1.50".
        /// </summary>
        public static string Read(decimal number, bool trimTrailingFractionZeros = true)
            => Read(number.ToString(CultureInfo.InvariantCulture), trimTrailingFractionZeros);

        public static string Read(string? rawNumber, bool trimTrailingFractionZeros = true)
        {
            if (string.IsNullOrWhiteSpace(rawNumber))
            {
                return string.Empty;
            }

            string normalized = rawNumber.Trim();

            // NumberStyles.Number admits surrounding spaces, a leading or trailing sign, thousands
            // separators and a point; other text, or a value beyond decimal range, returns empty.
            if (!decimal.TryParse(
                    normalized,
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out decimal parsedNumber))
            {
                return string.Empty;
            }

            string fractionText = string.Empty;
            int decimalIndex = normalized.IndexOf('.');

            // Needs a character after the point, so "5." gets no fraction text.
            if (decimalIndex >= 0 && decimalIndex + 1 < normalized.Length)
            {
                // TakeWhile stops at the first non-digit, so a trailing sign in "2.5-" leaves "5".
                var fractionDigits = new string(
                    normalized.Substring(decimalIndex + 1)
                        .TakeWhile(char.IsDigit)
                        .ToArray());

                // With trimming "1.50" gives "5" and reads as a half; without it "50" reads as
                // fifty of a hundred.
                if (trimTrailingFractionZeros)
                {
                    fractionDigits = fractionDigits.TrimEnd('0');
                }

                fractionText = ReadFraction(fractionDigits);
            }

            // The sign is dropped, so -3.5 reads like 3.5.
            decimal absolute = decimal.Truncate(Math.Abs(parsedNumber));
            string integerPart = absolute.ToString("0", CultureInfo.InvariantCulture);

            // Keeping the last 18 digits caps the groups at six, inside the scale arrays.
            if (integerPart.Length > 18)
            {
                integerPart = integerPart.Substring(integerPart.Length - 18);
            }

            // 1234 becomes "001234": group "001" at degree 2, "234" at degree 1.
            int remainder = integerPart.Length % 3;

            if (remainder != 0)
            {
                integerPart = new string('0', 3 - remainder) + integerPart;
            }

            int groupCount = integerPart.Length / 3;

            var parts = new List<string>();

            // All-zero groups return empty and are skipped, so 1000005 reads only the million and
            // five parts.
            for (int degree = groupCount; degree >= 1; degree--)
            {
                int start = (groupCount - degree) * 3;
                string threeDigits = integerPart.Substring(start, 3);

                string value = ReadThreeDigits(threeDigits, degree).Trim();

                if (!string.IsNullOrWhiteSpace(value))
                {
                    parts.Add(value);
                }
            }

            // A zero integer part yields the zero word, so "0.5" reads zero then the half text.
            string integerText = parts.Count == 0
                ? "صفر"
                : string.Join(" و", parts);

            return integerText + fractionText;
        }

        /// <summary>
        /// Segments run hundreds, ones, tens, so "121" gives the hundred word, one, then twenty.
        /// </summary>
        private static string ReadThreeDigits(string threeDigits, int degree)
        {
            string hundredsText = Hundreds[threeDigits[0] - '0'];

            string tensText;
            string onesText;

            if (threeDigits[1] != '1')
            {
                tensText = Tens[threeDigits[1] - '0'];
                onesText = Ones[threeDigits[2] - '0'];
            }
            else
            {
                tensText = Teens[threeDigits[2] - '0'];
                onesText = string.Empty;
            }

            var segments = new List<string>();

            if (!string.IsNullOrWhiteSpace(hundredsText))
            {
                segments.Add(hundredsText);
            }

            if (!string.IsNullOrWhiteSpace(onesText))
            {
                segments.Add(onesText);
            }

            if (!string.IsNullOrWhiteSpace(tensText))
            {
                segments.Add(tensText);
            }

            string localText = string.Join(" و", segments);

            if (degree == 1)
            {
                return localText;
            }

            // An all-zero higher group returns empty so no bare scale word appears.
            if (string.IsNullOrWhiteSpace(localText))
            {
                return string.Empty;
            }

            if (degree >= DegreeOne.Length)
            {
                return localText;
            }

            // A group of exactly one becomes the scale word alone and two its dual; "101" at
            // degree 2 gets the plain scale word appended.
            return localText switch
            {
                "واحد" => DegreeOne[degree],
                "إثنان" => DegreeTwo[degree],
                _ => localText + " " + DegreeOne[degree]
            };
        }

        /// <summary>
        /// Empty digits, a zero value or a value beyond long range give no fraction text.
        /// </summary>
        private static string ReadFraction(string? fractionDigits)
        {
            if (string.IsNullOrEmpty(fractionDigits) ||
                !long.TryParse(
                    fractionDigits,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out long numericValue) ||
                numericValue == 0)
            {
                return string.Empty;
            }

            // Only the exact strings "5" and "25" get special words; "50" takes the general path.
            if (fractionDigits == "5")
            {
                return " و نصف";
            }

            if (fractionDigits == "25")
            {
                return " و ربع";
            }

            // The denominator is 10 to the digit count: "05" reads as 5 of 100, since Read drops
            // the leading zero.
            decimal denominator = 1m;

            for (int i = 0; i < fractionDigits.Length; i++)
            {
                denominator *= 10m;
            }

            return " و " + Read(fractionDigits) + " من " + Read(denominator);
        }
    }
}
