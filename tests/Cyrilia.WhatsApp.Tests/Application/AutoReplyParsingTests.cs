/*
 * Checks the two parsing stages of auto-reply commands. The command parser turns raw chat text
 * into a lower-cased command token plus argument text. The business argument parser reads that
 * text, with a current year and month, into an account, a date range or a validation error.
 */
using Cyrilia.WhatsApp.Application.AutoReply;
using Cyrilia.WhatsApp.Compatibility;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.Application;

public class AutoReplyParsingTests
{
    [Fact]
    public void Command_parser_strips_asterisks_normalizes_digits_and_splits_arguments()
    {
        // Outer spaces and asterisks are dropped and the Arabic-Indic digits become 12. The text
        // before # is lower-cased into the token.
        var parsed = AutoReplyCommandParser.Parse(" *Statement#١٢* ");
        Assert.Equal("statement", parsed.CommandToken);
        Assert.Equal("12", parsed.RawArgumentsText);
    }

    [Fact]
    public void Period_with_several_accounts_reads_account_then_range()
    {
        // With year 2025 and month 2, the account 77 comes before #, and "1*2 10*2" becomes 1 to
        // 10 February 2025.
        var args = AutoReplyBusinessArgumentParser.Parse("Statement.Detailed.Period", "77#1*2 10*2", 2025, 2);
        Assert.Null(args.ValidationError);
        Assert.Equal("77", args.AccountNumber);
        Assert.Equal(new BusinessDate(2025, 2, 1), args.PeriodStart);
        Assert.Equal(new BusinessDate(2025, 2, 10), args.PeriodEnd);
    }

    [Theory]
    [InlineData("Statement.Detailed.Period", "10*2 1*2")]
    [InlineData("Statement.Detailed.SpecificMonth", "13")]
    [InlineData("Statement.Detailed.SpecificDayMonth", "2#29")]
    [InlineData("Statement.Detailed.CurrencyMonth", "3#x")]
    public void Invalid_arguments_return_a_validation_error(string action, string raw)
    {
        Assert.NotNull(AutoReplyBusinessArgumentParser.Parse(action, raw, 2025, 1).ValidationError);
    }
}
