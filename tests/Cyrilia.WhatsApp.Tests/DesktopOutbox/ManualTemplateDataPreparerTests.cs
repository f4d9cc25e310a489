/*
 * Checks that ManualTemplateDataPreparer refuses, with ManualTemplateDataException, requests it
 * cannot prepare. A stub account store returns details carrying a chosen exchange id, and the
 * template revision carries a JSON object whose documentType picks the kind of document. Each
 * theory row varies only those two inputs.
 */
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Provider.Abstractions;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.DesktopOutbox;

public class ManualTemplateDataPreparerTests
{
    /// <summary>
    /// Only ReadDetailsAsync returns data; the other members throw NotSupportedException, so a test
    /// that reached them would fail with the wrong exception.
    /// </summary>
    private sealed class Accounts(string exchangeId) : IAccountReadStore
    {
        public Task<IReadOnlyList<AccountListItem>> ReadPageAsync(AccountPageRequest request, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<AccountDetails> ReadDetailsAsync(long id, CancellationToken cancellationToken)
            => Task.FromResult(new AccountDetails(id, exchangeId, "s", "schema", "key", "1001", "Account", true, false, DateTime.UtcNow, [], [], [], []));
        public Task<IReadOnlyList<WhatsAppGroupCatalogItem>> ReadGroupCatalogAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    }

    private static Task<PreparedAccountTemplate> Prepare(string documentType, string exchangeId)
    {
        // The remaining sources are null, and ThrowsAsync demands the exact exception type, so a
        // refusal must happen before any of them is touched.
        var sources = new ManualTemplateDataSources(new Accounts(exchangeId), null!, null!, null!, null!);
        // The document type is embedded in the revision's JSON as the documentType property.
        var revision = new ProviderTemplateRevision(Guid.NewGuid(), 1, true, "{}", $"{{\"documentType\":\"{documentType}\"}}");
        var template = new ProviderTemplateItem(Guid.NewGuid(), "t", "t", true, revision.Id);
        return new ManualTemplateDataPreparer(sources).PrepareAsync(
            new ManualTemplateDataRequest(7, null, new BusinessDate(2025, 1, 31)), template, revision, ProviderTemplateOutputType.Pdf, CancellationToken.None);
    }

    [Theory]
    [InlineData("DetailedStatement", "not-a-number")] // account not linked to a source account
    [InlineData("DetailedStatement", "42")]           // no Exchange database configured
    [InlineData("TransferOutgoing", "42")]            // kind not prepared for manual send
    public async Task Refuses_what_it_cannot_prepare(string documentType, string exchangeId)
        => await Assert.ThrowsAsync<ManualTemplateDataException>(() => Prepare(documentType, exchangeId));
}
