/*
 * Exercises PhoneNumberNormalizer. Normalize turns bare local, trunk-prefixed, 00-prefixed and
 * international numbers into E.164 form, and its result carries Success, E164 and Error together.
 * When no calling code is passed, +967 is applied, as the first theory shows.
 * SplitAndNormalizeLegacy breaks a dash-joined legacy field into pieces and normalizes each piece.
 */
using Cyrilia.WhatsApp.Domain.Phones;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.Base;

public class PhoneNumberNormalizerTests
{
    [Theory]
    [InlineData("771234567", "+967771234567")]
    [InlineData("0771234567", "+967771234567")]
    [InlineData("00967771234567", "+967771234567")]
    [InlineData("+44 20 7946 0958", "+442079460958")]
    public void Legacy_and_international_forms_become_e164(string raw, string e164)
    {
        var result = PhoneNumberNormalizer.Normalize(raw);
        Assert.True(result.Success);
        Assert.Equal(e164, result.E164);
    }

    [Theory]
    [InlineData("", "+967")]
    [InlineData("abc", "+967")]
    [InlineData("12", "+967")]
    [InlineData("771234567", "0")]
    public void Bad_input_or_calling_code_is_refused(string raw, string callingCode)
    {
        var result = PhoneNumberNormalizer.Normalize(raw, callingCode);
        Assert.False(result.Success);
        Assert.Null(result.E164);
        Assert.NotNull(result.Error);
    }

    [Fact]
    public void Dash_joined_legacy_values_are_split()
    {
        // The "x" piece keeps its slot as a failed result with a null E164, so result positions
        // line up with the pieces of the input.
        var results = PhoneNumberNormalizer.SplitAndNormalizeLegacy("771234567-x-733333333");
        Assert.Equal(new[] { "+967771234567", null, "+967733333333" }, results.Select(r => r.E164));
    }
}
