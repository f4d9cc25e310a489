/*
 * Checks how the exchange-rate store maps a procedure's result code to a mutation outcome.
 */
using Cyrilia.WhatsApp.Infrastructure.SqlServer.ProductDb;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.SqlServer;

public class PublishedExchangeRateStoreTests
{
    [Theory]
    [InlineData(1, true, null)]
    [InlineData(2, false, "RATE_ALREADY_EXISTS")]
    [InlineData(0, false, "CONCURRENCY_CONFLICT")]
    public void Rate_changes_report_a_repeated_name_apart_from_a_stale_row(int result, bool succeeded, string? error)
    {
        // Result 1 succeeds, 2 reports a duplicate rate and 0 a concurrency conflict. In every
        // case the id 7 is carried through.
        var mutation = PublishedExchangeRateManagementStore.Outcome(result, 7);
        Assert.Equal((succeeded, 7L, error), (mutation.Succeeded, mutation.Id!.Value, mutation.ErrorCode));
    }
}
