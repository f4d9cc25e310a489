/*
 * Adapts SignalR's HubConnection to the connection interface the realtime client uses, and
 * supplies the retry policy for automatic reconnects. The factory puts the token delegate,
 * optional certificate settings and the reconnect policy into each connection it builds. The
 * policy's delay grows by the backoff factor on each attempt, is capped at the maximum delay and
 * is spread by random jitter.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace Cyrilia.WhatsApp.Provider.Belritra;

/// <summary>
/// Builds SignalR hub connections; acceptAnyCertificate skips TLS validation as the HTTP client does.
/// </summary>
internal sealed class BelritraSignalRHubConnectionFactory(bool acceptAnyCertificate) : IBelritraHubConnectionFactory
{
    public IBelritraHubConnection Create(Uri hubUri, Func<ValueTask<string>> accessTokenProvider, IRetryPolicy reconnectPolicy)
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(hubUri, options =>
            {
                // SignalR calls this delegate whenever it needs a token, so each connect or
                // reconnect fetches the current token.
                options.AccessTokenProvider = async () => await accessTokenProvider().ConfigureAwait(false);
                // Without the flag, the default certificate checks of both transports stay in
                // place.
                if (!acceptAnyCertificate) return;
                options.HttpMessageHandlerFactory = handler =>
                {
                    // Only an HttpClientHandler gets the validator; any other handler type is
                    // returned unchanged.
                    if (handler is HttpClientHandler client) client.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
                    return handler;
                };
                // WebSockets do their own TLS handshake, so they need their own callback besides
                // the HTTP handler's.
                options.WebSocketConfiguration = socket => socket.RemoteCertificateValidationCallback = static (_, _, _, _) => true;
            })
            .WithAutomaticReconnect(reconnectPolicy)
            .Build();
        return new Connection(connection);
    }

    /// <summary>
    /// Events, handler registration and calls are forwarded straight to the wrapped hub.
    /// </summary>
    private sealed class Connection(HubConnection hub) : IBelritraHubConnection
    {
        public event Func<Exception?, Task> Reconnecting { add => hub.Reconnecting += value; remove => hub.Reconnecting -= value; }
        public event Func<string?, Task> Reconnected { add => hub.Reconnected += value; remove => hub.Reconnected -= value; }
        public event Func<Exception?, Task> Closed { add => hub.Closed += value; remove => hub.Closed -= value; }

        public IDisposable On(string methodName, Func<JsonElement, Task> handler) => hub.On(methodName, handler);
        public Task InvokeAsync(string methodName, string argument, CancellationToken cancellationToken) => hub.InvokeAsync(methodName, argument, cancellationToken);
        public Task StartAsync(CancellationToken cancellationToken) => hub.StartAsync(cancellationToken);
        public Task StopAsync(CancellationToken cancellationToken) => hub.StopAsync(cancellationToken);
        public ValueTask DisposeAsync() => hub.DisposeAsync();
    }
}

/// <summary>
/// Exponential back-off from the realtime options, with jitter, up to the configured attempts.
/// </summary>
internal sealed class BelritraReconnectPolicy(BelritraRealtimeOptions options) : IRetryPolicy
{
    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        // Returning null stops reconnecting, after which SignalR closes the connection and raises
        // Closed. With zero attempts configured, it never reconnects.
        if (retryContext.PreviousRetryCount >= options.AutomaticReconnectAttempts) return null;
        // With a 1000 ms initial delay, factor 2 and a 30000 ms maximum, retries 0, 1 and 2 wait
        // 1000, 2000 and 4000 ms, and retry 5 is capped at 30000 rather than 32000.
        var delay = Math.Min(options.ReconnectMaximumDelay.TotalMilliseconds,
            options.ReconnectInitialDelay.TotalMilliseconds * Math.Pow(options.ReconnectBackoffFactor, retryContext.PreviousRetryCount));
        // With a jitter ratio of 0.2 on a 4000 ms delay, the wait falls between 3200 and 4800 ms.
        // The clamp to zero matters only when the ratio exceeds 1.
        var jitter = delay * options.ReconnectJitterRatio * (Random.Shared.NextDouble() * 2 - 1);
        return TimeSpan.FromMilliseconds(Math.Max(0, delay + jitter));
    }
}
