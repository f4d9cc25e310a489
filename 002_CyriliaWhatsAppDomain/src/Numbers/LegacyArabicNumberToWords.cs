/*
 * Spells a number out in Arabic words. Both Read overloads end in the string overload. It takes
 * the fraction from the text after the decimal point and splits the absolute integer part into
 * three-digit groups from the highest scale down. ReadThreeDigits words each group, and the groups
 * are joined with the conjunction. ReadFraction calls Read again for the numerator and for the
 * power-of-ten denominator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Cyrilia.WhatsApp.Domain.Numbers;

/// <summary>
/// Arabic number-to-words conversion following the legacy rules.
/// </summary>
public static class LegacyArabicNumberToWords
{
    private static readonly string[] Hundreds =
    [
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
    ];

    /// <summary>
    /// Index 1 is never read, because a middle digit of 1 selects Teens instead.
    /// </summary>
    private static readonly string[] Tens =
    [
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
    ];

    /// <summary>
    /// Indexed by the units digit when the tens digit is 1, covering 10 to 19.
    /// </summary>
    private static readonly string[] Teens =
    [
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
    ];

    private static readonly string[] Ones =
    [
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
    ];

    /// <summary>
    /// Scale words indexed by group degree, from 2 for thousands up to 6, the highest an 18-digit
    /// value reaches; degree 1 has no scale word.
    /// </summary>
    private static readonly string[] DegreeOne =
    [
        "",
        "",
        "ألف",
        "مليون",
        "مليار",
        "بليون",
        "ترليون"
    ];

    /// <summary>
    /// Dual forms for the same degrees, used when a group's value is exactly two.
    /// </summary>
    private static readonly string[] DegreeTwo =
    [
        "",
        "",
        "ألفين",
        "مليونين",
        "مليارين",
        "بليونين",
        "ترليونين"
    ];

    public static string Read(decimal number, bool trimTrailingFractionZeros = true)
    {
        // Invariant formatting gives a '.' separator; the decimal's scale is kept, so 1.50m
        // arrives as "1.50" and is trimmed by default.
        return Read(number.ToString(CultureInfo.InvariantCulture), trimTrailingFractionZeros);
    }

    public static string Read(string? rawNumber, bool trimTrailingFractionZeros = true)
    {
        if (string.IsNullOrWhiteSpace(rawNumber)) return string.Empty;
        var raw = rawNumber!.Trim();
        // NumberStyles.Number allows a sign, thousands separators and one point; the parsed value
        // only feeds the integer part.
        if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)) return string.Empty;

        // Fraction behavior:
        // - 0.5 => "و نصف"
        // - 0.25 => "و ربع"
        // - other decimals => "و <digits> من <power of ten>"
        var fractionWords = string.Empty;
        var dotIndex = raw.IndexOf('.');
        if (dotIndex >= 0 && dotIndex + 1 < raw.Length)
        {
            // The fraction comes from the written digits after the point, not from the parsed
            // value, and stops at the first non-digit.
            var fraction = new string(raw.Substring(dotIndex + 1).TakeWhile(char.IsDigit).ToArray());
            // With trimming "0.50" becomes "5" and reads as a half; without it "50" reaches the
            // general case.
            if (trimTrailingFractionZeros) fraction = fraction.TrimEnd('0');
            fractionWords = ReadFraction(fraction);
        }

        // The sign is dropped, so -3 reads the same as 3.
        var integerPart = decimal.Truncate(Math.Abs(parsed));
        var integerDigits = integerPart.ToString("0", CultureInfo.InvariantCulture);
        // Only the lowest 18 digits are read, six groups, as far as the scale words go.
        if (integerDigits.Length > 18) integerDigits = integerDigits.Substring(integerDigits.Length - 18);

        var missing = integerDigits.Length % 3;
        // Left-pads to a multiple of three: 2015 becomes 002015, giving groups 002 and 015.
        if (missing != 0) integerDigits = new string('0', 3 - missing) + integerDigits;

        var degreeCount = integerDigits.Length / 3;
        var parts = new List<string>();
        // Degree 1 is the units group, degree 2 thousands, and so on.
        for (var degree = degreeCount; degree >= 1; degree--)
        {
            var start = (degreeCount - degree) * 3;
            var chunk = integerDigits.Substring(start, 3);
            var words = ReadThreeDigits(chunk, degree).Trim();
            // All-zero groups return empty and are skipped, so 1000005 joins only the millions and
            // units groups.
            if (!string.IsNullOrWhiteSpace(words)) parts.Add(words);
        }

        // An integer part of zero yields no groups and reads as the zero word, followed by any
        // fraction.
        var main = parts.Count == 0 ? "صفر" : string.Join(" و", parts);
        return $"{main}{fractionWords}";
    }

    private static string ReadThreeDigits(string threeDigits, int degree)
    {
        var hundred = Hundreds[threeDigits[0] - '0'];
        string tenword;
        string oneword;

        // A middle digit of 1 means 10 to 19, read as one teen word with no separate units word.
        if (threeDigits[1] != '1')
        {
            tenword = Tens[threeDigits[1] - '0'];
            oneword = Ones[threeDigits[2] - '0'];
        }
        else
        {
            tenword = Teens[threeDigits[2] - '0'];
            oneword = string.Empty;
        }

        // Units come before tens, so 25 reads as five and twenty.
        var actualParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(hundred)) actualParts.Add(hundred);
        if (!string.IsNullOrWhiteSpace(oneword)) actualParts.Add(oneword);
        if (!string.IsNullOrWhiteSpace(tenword)) actualParts.Add(tenword);

        var actual = string.Join(" و", actualParts);
        // The units group has no scale word and may return empty; the caller drops it.
        if (degree == 1) return actual;
        if (string.IsNullOrWhiteSpace(actual)) return string.Empty;

        if (degree >= DegreeOne.Length) return actual;
        // A group of exactly one becomes the singular scale word alone, and exactly two becomes
        // the dual word, so 2015 gives the dual thousands word and then fifteen.
        return actual switch
        {
            "واحد" => DegreeOne[degree],
            "إثنان" => DegreeTwo[degree],
            _ => $"{actual} {DegreeOne[degree]}"
        };
    }

    private static string ReadFraction(string fractionDigits)
    {
        // Empty digits, or more digits than a long holds, give no fraction.
        if (string.IsNullOrEmpty(fractionDigits) || !long.TryParse(fractionDigits, NumberStyles.None, CultureInfo.InvariantCulture, out var fractionValue))
            return string.Empty;
        if (fractionValue == 0) return string.Empty;

        // Special cases for a half and a quarter.
        if (fractionDigits == "5") return " و نصف";
        if (fractionDigits == "25") return " و ربع";

        var basePower = decimal.One;
        // The denominator is ten to the digit count, leading zeros included: "05" gives 100, so
        // 0.05 reads five out of a hundred.
        for (var i = 0; i < fractionDigits.Length; i++) basePower *= 10m;
        // The numerator text has no point, so the recursive Read adds no further fraction.
        return $" و {Read(fractionDigits, trimTrailingFractionZeros: true)} من {Read(basePower, trimTrailingFractionZeros: true)}";
    }
}
