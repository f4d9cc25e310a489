/*
 * Holds the provider base address and request timeout. Create checks the URL and defaults the
 * timeout to 45 seconds.
 */
using System;

namespace Cyrilia.WhatsApp.Provider.Belritra;

public sealed record BelritraProviderOptions(Uri BaseUri, TimeSpan RequestTimeout)
{
    public static BelritraProviderOptions Create(string baseUrl, TimeSpan? requestTimeout = null)
    {
        if (!Uri.TryCreate(baseUrl?.TrimEnd('/') + "/", UriKind.Absolute, out var uri))
            throw new ArgumentException("Provider BaseUrl must be an absolute URI.", nameof(baseUrl));
        // Only "http" and "https" pass. Any other absolute scheme, such as "ftp", throws.
        if (uri.Scheme is not ("https" or "http"))
            throw new ArgumentException("Provider BaseUrl must use HTTP or HTTPS.", nameof(baseUrl));
        return new BelritraProviderOptions(uri, requestTimeout ?? TimeSpan.FromSeconds(45));
    }
}
