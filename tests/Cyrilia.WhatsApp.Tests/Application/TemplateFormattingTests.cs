/*
 * Tests the text helpers behind outgoing messages. They cover daily-entry and transfer template
 * rendering with brace tokens, token validation, freezing template variables against a JSON
 * schema, and money formatting. The daily-entry tests share one JSON snapshot. Its negative amount
 * and ISO date drive the rendered amount and the day-month-year date.
 */
using Cyrilia.WhatsApp.Application.Formatting;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Templates;
using Cyrilia.WhatsApp.Provider.Abstractions;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.Application;

public class TemplateFormattingTests
{
    /// <summary>
    /// Amount -1500.5 is rendered as 1,500.5 without a minus sign, and BusinessDate 2025-03-04 is
    /// rendered as 04-03-2025.
    /// </summary>
    private const string Snapshot = """{"DailyEntry":{"Amount":-1500.5,"Balance":2000,"CurrencyName":"ريال","DocumentName":"قيد","DocumentNumber":"9","BusinessDate":"2025-03-04T00:00:00","Notes":"n","AccountName":"أحمد"}}""";

    [Fact]
    public void Daily_entry_template_fills_tokens_and_hides_balance_when_asked()
    {
        // The false flag drops the balance token entirely, so the text ends right after the date.
        var text = TemplateFormatter.RenderDailyEntry("{حالة المبلغ} {المبلغ} {العملة} {التاريخ}{الرصيد}", Snapshot, false, "شركة");
        Assert.Equal("عليكم 1,500.5 ريال 04-03-2025", text);
    }

    [Fact]
    public void Daily_entry_date_that_is_not_text_is_inserted_as_written()
    {
        // Replacing the quoted date with a bare number makes it a non-string JSON value, which is
        // copied as its raw text 20250304.
        var text = TemplateFormatter.RenderDailyEntry("{التاريخ}", Snapshot.Replace("\"2025-03-04T00:00:00\"", "20250304"), false, "شركة");
        Assert.Equal("20250304", text);
    }

    [Fact]
    public void Daily_entry_template_with_unknown_token_is_rejected()
    {
        Assert.Throws<ArgumentException>(() => TemplateFormatter.ValidateDailyEntryTemplate("{غير معروف}"));
    }

    [Fact]
    public void Transfer_template_replaces_tokens_and_adds_balance_only_when_included()
    {
        // Balance text is supplied but must not appear, because includeBalance is false.
        var values = new TransferTemplateValues("شركة", "أحمد", new DateTime(2025, 3, 4), "خالد", " الرصيد/ صفر", "P1", null,
            "ريال", 1234.5m, "س", "ر", "مصدر", "", "", "");
        var text = TransferTemplateFormatter.Render(TransferTemplateKind.Outgoing, "{اسم الشركة} {مبلغ الحوالة} {التاريخ}{الرصيد}", values, includeBalance: false);
        // The company name comes out wrapped in asterisks, and 1234.5m is grouped as 1,234.5.
        Assert.Equal("*شركة* 1,234.5 04-03-2025", text);
    }

    [Fact]
    public void Token_validator_lists_each_unknown_token_once()
    {
        var result = MessageTemplateTokenValidator.Validate("{اسم الشركة} {x} {x}");
        Assert.False(result.IsValid);
        // The repeated {x} is reported once, and the known company token is not listed.
        Assert.Equal(["{x}"], result.UnknownTokens);
    }

    [Fact]
    public void Template_variables_are_frozen_against_the_schema_and_unknown_keys_are_rejected()
    {
        // The schema marks name as required and gives note the default "-". Freezing adds the
        // missing note after name.
        var input = new PreparedTemplateDelivery(Guid.NewGuid(), Guid.NewGuid(), 1, "t", ProviderTemplateOutputType.Pdf,
            """{"name":"a"}""", """{"name":{"kind":"String","required":true},"note":{"kind":"String","defaultValue":"-"}}""", "v1");
        Assert.Equal("""{"name":"a","note":"-"}""", TemplateVariablesInputValidator.ValidateAndFreeze(input).VariablesJson);
        // An input holding only the key other has an unknown key and lacks the required name, so
        // freezing throws ArgumentException.
        Assert.Throws<ArgumentException>(() => TemplateVariablesInputValidator.ValidateAndFreeze(input with { VariablesJson = """{"other":"a"}""" }));
    }

    [Theory]
    [InlineData(1234567.891, "1,234,567.891")]
    [InlineData(-0.00001, "0")]
    public void Money_is_grouped_rounded_and_trimmed(double value, string expected)
    {
        Assert.Equal(expected, MoneyTextFormatter.Format((decimal)value));
    }

    [Fact]
    public void Money_options_with_equal_separators_are_rejected()
    {
        // A decimal separator of "," is the same as the default group separator, so the options
        // are rejected.
        Assert.Throws<ArgumentException>(() => MoneyTextFormatter.Format(1m, new MoneyFormatOptions { DecimalSeparator = "," }));
    }
}
