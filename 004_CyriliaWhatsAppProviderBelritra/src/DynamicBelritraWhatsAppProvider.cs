using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Provider.Belritra;

/// <summary>
/// Reads the gateway address from the endpoint source on every call, so a changed address in the
/// Product database applies without a restart.
/// </summary>
public sealed class DynamicBelritraWhatsAppProvider : IWhatsAppProvider, IWhatsAppProviderTextSender, IWhatsAppProviderExtendedSender
{
    private readonly HttpClient _httpClient;
    private readonly IProviderEndpointSource _endpointSource;
    private readonly IProviderAccessTokenSource _tokenSource;

    public DynamicBelritraWhatsAppProvider(HttpClient httpClient, IProviderEndpointSource endpointSource, IProviderAccessTokenSource tokenSource)
    {
        _httpClient = httpClient;
        _endpointSource = endpointSource;
        _tokenSource = tokenSource;
    }

    public async Task<ProviderSendResult> SendTextAsync(string deviceId, string recipient, string text, CancellationToken cancellationToken)
        => await (await CreateAsync(cancellationToken).ConfigureAwait(false)).SendTextAsync(deviceId, recipient, text, cancellationToken).ConfigureAwait(false);

    public async Task<ProviderSendResult> SendTextAsync(ProviderTextSendRequest request, CancellationToken cancellationToken)
        => await (await CreateAsync(cancellationToken).ConfigureAwait(false)).SendTextAsync(request, cancellationToken).ConfigureAwait(false);

    public async Task<ProviderSendResult> SendGroupTextAsync(string deviceId, string groupId, string text, string referenceId, int priority, string? replyMessageId, CancellationToken cancellationToken)
        => await (await CreateAsync(cancellationToken).ConfigureAwait(false)).SendGroupTextAsync(deviceId, groupId, text, referenceId, priority, replyMessageId, cancellationToken).ConfigureAwait(false);

    public async Task<ProviderSendResult> SendFileAsync(ProviderFileSendRequest request, CancellationToken cancellationToken)
        => await (await CreateAsync(cancellationToken).ConfigureAwait(false)).SendFileAsync(request, cancellationToken).ConfigureAwait(false);

    public async Task<ProviderSendResult> SendStickerAsync(ProviderFileSendRequest request, CancellationToken cancellationToken)
        => await (await CreateAsync(cancellationToken).ConfigureAwait(false)).SendStickerAsync(request, cancellationToken).ConfigureAwait(false);

    public async Task<ProviderSendResult> SendVCardAsync(ProviderVCardSendRequest request, CancellationToken cancellationToken)
        => await (await CreateAsync(cancellationToken).ConfigureAwait(false)).SendVCardAsync(request, cancellationToken).ConfigureAwait(false);

    private async Task<BelritraWhatsAppProvider> CreateAsync(CancellationToken cancellationToken)
        => new(_httpClient, BelritraProviderOptions.Create(await _endpointSource.GetBaseUrlAsync(cancellationToken).ConfigureAwait(false)), _tokenSource);
}
