/*
 * Tests two mapping helpers. The first decides which output type a template binding keeps, given
 * the outputs the revision manifest enables and the currently pinned one. The second labels
 * imported exchange-rate lines when the source gives no currency codes or branch name.
 */
using Cyrilia.WhatsApp.Application.ExchangeRates;
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Provider.Abstractions;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.Application;

public class TemplateBindingAndRateLabelTests
{
    [Theory]
    [InlineData("Pdf,Image", ProviderTemplateOutputType.Image, ProviderTemplateOutputType.Image)]
    [InlineData("Image", ProviderTemplateOutputType.Pdf, ProviderTemplateOutputType.Image)]
    [InlineData("Text,Pdf", null, ProviderTemplateOutputType.Pdf)]
    [InlineData("Text", null, null)]
    public void Pinned_output_keeps_the_bound_one_while_the_manifest_enables_it(string enabled, ProviderTemplateOutputType? current, ProviderTemplateOutputType? expected)
    {
        var revision = new ProviderTemplateRevision(Guid.NewGuid(), 2, true, "{}",
            "{\"outputs\":{" + string.Join(",", enabled.Split(',').Select(name => $"\"{name}\":{{}}")) + "}}");
        var template = new ProviderTemplateItem(Guid.NewGuid(), "statement", "Statement", true, revision.Id);
        Assert.Equal(expected, TemplateDeliveryBinding.OutputFor(ManualTemplateDocumentKind.DetailedStatement, template, revision, current));
    }

    [Theory]
    [InlineData(3L, "دولار / ريال — فرع 3")]
    [InlineData(null, "دولار / ريال — عام")]
    public void Source_rates_without_codes_or_branch_names_are_labelled_by_currency_name_and_branch_id(long? branchId, string expected)
    {
        // The shape SourceExchangeRateReader gives: empty codes and no branch name.
        var rate = new SourceExchangeRate(1, 10, "دولار", "", 20, "ريال", "", null, 530m, 535m, branchId, null!);
        // The imported CurrencyName equals the pair label joined to the branch label with " — ". A
        // branch id is shown as a number, and a null branch id uses the general label.
        Assert.Equal(expected, ImportPublishedExchangeRate.FromSource(rate).CurrencyName);
        Assert.Equal(expected, $"{ImportPublishedExchangeRate.PairLabel(rate)} — {ImportPublishedExchangeRate.BranchLabel(rate)}");
    }
}
