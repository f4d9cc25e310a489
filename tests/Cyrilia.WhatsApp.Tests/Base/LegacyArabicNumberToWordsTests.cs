/*
 * Checks that LegacyArabicNumberToWords.Read turns numeric text into Arabic words, covering whole
 * numbers, thousands and decimal parts, and that null or non-numeric text gives an empty string
 * instead of throwing.
 */
using Cyrilia.WhatsApp.Domain.Numbers;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.Base;

public class LegacyArabicNumberToWordsTests
{
    [Theory]
    [InlineData("0", "صفر")]
    [InlineData("125", "مائة وخمسة وعشرون")]
    [InlineData("2000", "ألفين")]
    [InlineData("1.50", "واحد و نصف")]
    [InlineData("3.25", "ثلاثة و ربع")]
    [InlineData("1.7", "واحد و سبعة من عشرة")]
    public void Amounts_read_as_words(string number, string words)
    {
        Assert.Equal(words, LegacyArabicNumberToWords.Read(number));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("not a number")]
    public void Unreadable_input_gives_empty_text(string? number)
    {
        Assert.Equal(string.Empty, LegacyArabicNumberToWords.Read(number));
    }
}
