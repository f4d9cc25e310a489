/*
 * Wraps HttpClient for gateway calls. JSON requests carry a bearer token, and a retryable request
 * is sent once more with a refreshed token after a 401. Form posts are sent without a token. Every
 * send is bounded by the configured request timeout and disposes its request message, while the
 * caller owns and must dispose the returned response. Static helpers read a size-capped body, map
 * status codes to provider result classes and shorten bodies for diagnostics.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Provider.Belritra;

/// <summary>
/// Shared gateway calls: base address, bearer token, request timeout and one token refresh after
/// a 401.
/// </summary>
internal sealed class BelritraHttpSupport
{
    private readonly HttpClient _httpClient;
    private readonly BelritraProviderOptions _options;
    private readonly IProviderAccessTokenSource _tokenSource;

    public BelritraHttpSupport(HttpClient httpClient, BelritraProviderOptions options, IProviderAccessTokenSource tokenSource)
    {
        _httpClient = httpClient;
        _options = options;
        _tokenSource = tokenSource;
    }

    public async Task<HttpResponseMessage> SendJsonAsync<T>(HttpMethod method, string relativeUrl, T payload, bool retryable, CancellationToken cancellationToken)
    {
        // A missing or blank token throws before any request is built.
        var token = await _tokenSource.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token)) throw new ProviderAuthenticationRequiredException();
        var response = await SendAsync(Request(method, relativeUrl, payload, token), cancellationToken).ConfigureAwait(false);
        // The response is returned as is unless all three hold: the call is retryable, the status
        // is 401 and the token source can refresh. A 403 is never retried.
        if (!retryable || response.StatusCode != HttpStatusCode.Unauthorized || _tokenSource is not IProviderRefreshableAccessTokenSource refreshable)
            return response;
        // The 401 response is disposed here because the caller only ever receives the second
        // response.
        response.Dispose();
        // The rejected token is handed to the refresh. The resend happens at most once, so a
        // second 401 goes back to the caller.
        token = await refreshable.RefreshAccessTokenAsync(token, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token)) throw new ProviderAuthenticationRequiredException();
        return await SendAsync(Request(method, relativeUrl, payload, token), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Form posts get no Authorization header and no 401 retry.
    /// </summary>
    public Task<HttpResponseMessage> SendFormAsync(string relativeUrl, IDictionary<string, string> form, CancellationToken cancellationToken)
        => SendAsync(new HttpRequestMessage(HttpMethod.Post, new Uri(_options.BaseUri, relativeUrl)) { Content = new FormUrlEncodedContent(form) }, cancellationToken);

    /// <summary>
    /// Reads at most maxBytes of the body as UTF-8; a longer body is cut off.
    /// </summary>
    public static async Task<string> ReadBoundedBodyAsync(HttpResponseMessage response, CancellationToken cancellationToken, int maxBytes)
    {
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // The buffer is sized to maxBytes whatever the body length. With maxBytes 4096 and a
        // 10000-byte body, only the first 4096 bytes are decoded. A multi-byte character cut at
        // the edge decodes as a replacement character.
        var buffer = new byte[maxBytes];
        var total = 0;
        int read;
        while (total < maxBytes && (read = await stream.ReadAsync(buffer.AsMemory(total, maxBytes - total), cancellationToken).ConfigureAwait(false)) > 0)
            total += read;
        return Encoding.UTF8.GetString(buffer, 0, total);
    }

    /// <summary>
    /// For example, 404 maps to PermanentFailure, 503 and 408 to TransientFailure, and 403 to
    /// Unauthorized.
    /// </summary>
    public static ProviderResultClass Classify(HttpStatusCode statusCode) => (int)statusCode switch
    {
        401 or 403 => ProviderResultClass.Unauthorized,
        429 => ProviderResultClass.RateLimited,
        408 or >= 500 => ProviderResultClass.TransientFailure,
        _ => ProviderResultClass.PermanentFailure
    };

    /// <summary>
    /// Control characters become spaces and the text is cut to 500 characters.
    /// </summary>
    public static string? SanitizeDiagnosticBody(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Trimming happens before control characters are replaced, so edge whitespace is removed
        // while inner tabs and newlines become spaces.
        var safe = new string(text.Trim().Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        return safe.Length <= 500 ? safe : safe[..500];
    }

    private HttpRequestMessage Request<T>(HttpMethod method, string relativeUrl, T payload, string token)
    {
        var request = new HttpRequestMessage(method, new Uri(_options.BaseUri, relativeUrl));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // A null payload sends no body, and serializing as object writes the payload's runtime
        // properties.
        if (payload is not null)
            request.Content = new StringContent(JsonSerializer.Serialize<object>(payload, BelritraJson.Options), Encoding.UTF8, "application/json");
        return request;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using (request)
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            // The timeout source is linked, so either the caller's token or the timeout cancels
            // the send. The request is disposed once SendAsync returns.
            timeout.CancelAfter(_options.RequestTimeout);
            return await _httpClient.SendAsync(request, timeout.Token).ConfigureAwait(false);
        }
    }
}
