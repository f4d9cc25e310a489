/*
 * Checks FakeWhatsAppProvider through the IWhatsAppProvider interface: by default each send
 * succeeds with a new 32-character lowercase hex reference, a Behavior delegate can supply the
 * result per call, and an already cancelled token makes the send throw.
 */
using Cyrilia.WhatsApp.Provider.Abstractions;
using Cyrilia.WhatsApp.Provider.Fake;
using Xunit;

namespace Cyrilia.WhatsApp.Tests.Providers;

public class FakeProviderTests
{
    [Fact]
    public async Task Send_succeeds_with_a_fresh_reference_each_time()
    {
        IWhatsAppProvider provider = new FakeWhatsAppProvider();

        var first = await provider.SendTextAsync("device", "967771234567", "hello", CancellationToken.None);
        var second = await provider.SendTextAsync("device", "967771234567", "hello", CancellationToken.None);

        Assert.True(first.Success);
        Assert.Equal(ProviderResultClass.Success, first.Classification);
        // Lowercase hex of exactly 32 characters, and the second send must produce a different
        // reference.
        Assert.Matches("^[0-9a-f]{32}$", first.ProviderReferenceId);
        Assert.NotEqual(first.ProviderReferenceId, second.ProviderReferenceId);
    }

    [Fact]
    public async Task Configured_behavior_decides_the_result()
    {
        var failure = new ProviderSendResult(false, ProviderResultClass.RecipientUnreachable, null, "X", "unreachable");
        // Returning null from Behavior falls back to the default success, as the "good" recipient
        // shows.
        IWhatsAppProvider provider = new FakeWhatsAppProvider { Behavior = (_, recipient, _) => recipient == "bad" ? failure : null! };

        Assert.Same(failure, await provider.SendTextAsync("device", "bad", "hello", CancellationToken.None));
        Assert.True((await provider.SendTextAsync("device", "good", "hello", CancellationToken.None)).Success);
    }

    [Fact]
    public async Task Cancelled_send_throws()
    {
        IWhatsAppProvider provider = new FakeWhatsAppProvider();
        // The token is created already cancelled, so the call throws OperationCanceledException.
        await Assert.ThrowsAsync<OperationCanceledException>(() => provider.SendTextAsync("device", "x", "hello", new CancellationToken(true)));
    }
}
