/*
 * Builds Belritra session clients for a caller-given base URL, reusing the HttpClient, token
 * source, optional timeout and optional logger factory stored at construction.
 */
using System;

using Microsoft.Extensions.Logging;

using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Provider.Belritra;

public sealed class BelritraSessionClientFactory : IWhatsAppProviderSessionClientFactory
{
    private readonly Microsoft.Extensions.Logging.ILoggerFactory? _loggerFactory;
    private readonly IProviderAccessTokenSource _tokenSource;
    /// <summary>
    /// Passed on as given, including null, to the options built for each client.
    /// </summary>
    private readonly TimeSpan? _requestTimeout;
    private readonly System.Net.Http.HttpClient _httpClient;

    public BelritraSessionClientFactory(
        System.Net.Http.HttpClient httpClient,
        IProviderAccessTokenSource tokenSource,
        TimeSpan? requestTimeout = null,
        Microsoft.Extensions.Logging.ILoggerFactory? loggerFactory = null)
    {
        _httpClient = httpClient;
        _tokenSource = tokenSource;
        _requestTimeout = requestTimeout;
        _loggerFactory = loggerFactory;
    }

    public IWhatsAppProviderSessionClient Create(string baseUrl)
    {
        // Each call returns a new client that shares the same HttpClient instance; without a
        // logger factory the client gets a null logger.
        return new BelritraSessionClient(_httpClient, BelritraProviderOptions.Create(baseUrl, _requestTimeout), _tokenSource, _loggerFactory?.CreateLogger<BelritraSessionClient>());
    }
}
