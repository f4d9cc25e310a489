using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Provider.Belritra;

/// <summary>
/// Reads the gateway address from the endpoint source on every call.
/// </summary>
public sealed class DynamicBelritraTemplateClient : IProviderTemplateClient
{
    private readonly HttpClient _httpClient;
    private readonly IProviderEndpointSource _endpointSource;
    private readonly IProviderAccessTokenSource _tokenSource;

    public DynamicBelritraTemplateClient(HttpClient httpClient, IProviderEndpointSource endpointSource, IProviderAccessTokenSource tokenSource)
    {
        _httpClient = httpClient;
        _endpointSource = endpointSource;
        _tokenSource = tokenSource;
    }

    public async Task<ProviderTemplatePage> ListAsync(int skip, int max, CancellationToken ct)
        => await (await CreateAsync(ct).ConfigureAwait(false)).ListAsync(skip, max, ct).ConfigureAwait(false);

    public async Task<ProviderTemplateRevision> GetRevisionAsync(Guid templateId, Guid revisionId, CancellationToken ct)
        => await (await CreateAsync(ct).ConfigureAwait(false)).GetRevisionAsync(templateId, revisionId, ct).ConfigureAwait(false);

    public async Task<TemplateSubmitResult> SubmitAsync(FrozenTemplateSendRequest request, CancellationToken ct)
        => await (await CreateAsync(ct).ConfigureAwait(false)).SubmitAsync(request, ct).ConfigureAwait(false);

    public async Task<TemplateStatusResult> GetStatusAsync(Guid requestId, CancellationToken ct)
        => await (await CreateAsync(ct).ConfigureAwait(false)).GetStatusAsync(requestId, ct).ConfigureAwait(false);

    private async Task<BelritraTemplateClient> CreateAsync(CancellationToken ct)
        => new(_httpClient, BelritraProviderOptions.Create(await _endpointSource.GetBaseUrlAsync(ct).ConfigureAwait(false)), _tokenSource);
}
