/*
 * Turns messages pushed on the gateway's SignalR hub into an async stream of deliveries.
 * ListenAsync waits until a token exists, builds one hub connection and relays each ReceiveMessage
 * payload through an unbounded channel. The Closed handler completes that channel, which ends the
 * stream. Each payload is mapped, checked for an unsupported destination and reserved by event id
 * in the shared deduplicator before it is written. Acknowledging commits the id and calls
 * AcknowledgeMessage on the same connection, while releasing frees the reservation. Each state
 * change is logged, reported to the health reporter and raised as ConnectionStateChanged.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Cyrilia.WhatsApp.Provider.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cyrilia.WhatsApp.Provider.Belritra;

/// <summary>
/// Listens to the gateway's SignalR hub and yields each new incoming message once. Acknowledging a
/// delivery commits its event id and confirms it to the gateway; releasing lets a redelivery through.
/// </summary>
public sealed class BelritraRealtimeMessageClient : IBelritraRealtimeMessageClient
{
    /// <summary>
    /// The hub path is relative and is resolved against the provider base address when listening
    /// starts.
    /// </summary>
    internal const string HubPath = "signalr-hubs/whatsapp";
    internal const string MessageMethod = "ReceiveMessage";
    internal const string AcknowledgeMethod = "AcknowledgeMessage";

    private readonly IBelritraHubConnectionFactory _hubFactory;
    private readonly BelritraProviderOptions _options;
    private readonly IProviderAccessTokenSource _tokenSource;
    private readonly BelritraRealtimeOptions _realtime;
    private readonly IProviderRealtimeHealthReporter _health;
    private readonly ILogger _logger;
    /// <summary>
    /// The deduplicator is built once per client, so reservations and commits carry over from one
    /// ListenAsync call to the next.
    /// </summary>
    private readonly ExpiringEventDeduplicator _deduplicator;
    /// <summary>
    /// The field is set only while ListenAsync runs, so StopAsync and DisposeAsync reach the live
    /// connection or do nothing.
    /// </summary>
    private IBelritraHubConnection? _connection;

    public BelritraRealtimeMessageClient(BelritraProviderOptions options, IProviderAccessTokenSource tokenSource, BelritraRealtimeOptions realtimeOptions, IProviderRealtimeHealthReporter? healthReporter = null, ILogger<BelritraRealtimeMessageClient>? logger = null)
        : this(new BelritraSignalRHubConnectionFactory(realtimeOptions.AcceptAnyCertificate), options, tokenSource, realtimeOptions, healthReporter, logger)
    {
    }

    internal BelritraRealtimeMessageClient(IBelritraHubConnectionFactory hubFactory, BelritraProviderOptions options, IProviderAccessTokenSource tokenSource, BelritraRealtimeOptions realtimeOptions, IProviderRealtimeHealthReporter? healthReporter = null, ILogger? logger = null)
    {
        _hubFactory = hubFactory;
        _options = options;
        _tokenSource = tokenSource;
        _realtime = realtimeOptions;
        // A missing health reporter or logger is replaced by a no-op instance, so SetState never
        // needs null checks.
        _health = healthReporter ?? NullProviderRealtimeHealthReporter.Instance;
        _logger = logger ?? NullLogger.Instance;
        _deduplicator = new ExpiringEventDeduplicator(realtimeOptions.DeduplicationCapacity, realtimeOptions.DeduplicationExpiration);
    }

    public BelritraConnectionState State { get; private set; }

    public event EventHandler<BelritraConnectionStateChanged>? ConnectionStateChanged;

    /// <summary>
    /// Ends when the token is cancelled or the connection closes for good; the caller listens again.
    /// </summary>
    public async IAsyncEnumerable<ProviderIncomingDelivery> ListenAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        if (!_realtime.Enabled)
        {
            // With realtime disabled, the stream ends at once after reporting the Disabled state.
            SetState(BelritraConnectionState.Disabled);
            yield break;
        }

        // The token is polled until it is not blank, and a cancellation during the delay throws
        // out of the enumeration.
        while (string.IsNullOrWhiteSpace(await _tokenSource.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false)))
        {
            SetState(BelritraConnectionState.WaitingForAuthentication);
            await Task.Delay(_realtime.AuthenticationPollInterval, cancellationToken).ConfigureAwait(false);
        }

        // An unbounded channel makes TryWrite fail only after the channel has been completed.
        var channel = Channel.CreateUnbounded<ProviderIncomingDelivery>();
        // The tenant id is escaped into the query, so a tenant "a b" becomes "?__tenant=a%20b".
        var hubUri = new Uri(_options.BaseUri, _realtime.TenantId is null ? HubPath : HubPath + "?__tenant=" + Uri.EscapeDataString(_realtime.TenantId));
        // The token delegate takes no cancellation token, so each token fetch runs with
        // CancellationToken.None.
        var connection = _hubFactory.Create(hubUri, () => _tokenSource.GetAccessTokenAsync(CancellationToken.None), new BelritraReconnectPolicy(_realtime));
        _connection = connection;
        // Reconnect events only update the state; the channel stays open, so the stream continues
        // across a reconnect.
        connection.Reconnecting += error => { SetState(BelritraConnectionState.Reconnecting, error); return Task.CompletedTask; };
        connection.Reconnected += _ => { SetState(BelritraConnectionState.Connected); return Task.CompletedTask; };
        connection.Closed += error =>
        {
            // A close with an error may have lost events while no one listened.
            SetState(error is null ? BelritraConnectionState.Disconnected : BelritraConnectionState.ConnectionGap, error);
            // Completing the channel ends ReadAllAsync, which lets the enumeration finish and the
            // finally block dispose the connection.
            channel.Writer.TryComplete();
            return Task.CompletedTask;
        };
        // The handler is registered before StartAsync so that messages arriving right after the
        // start are not missed; the registration is disposed as the method exits.
        using var subscription = connection.On(MessageMethod, payload => OnMessageAsync(connection, channel.Writer, payload));
        try
        {
            SetState(BelritraConnectionState.Connecting);
            // If StartAsync throws, the finally block still clears the field and disposes the
            // connection.
            await connection.StartAsync(cancellationToken).ConfigureAwait(false);
            SetState(BelritraConnectionState.Connected);
            await foreach (var delivery in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                yield return delivery;
        }
        finally
        {
            // The field is cleared before disposal so that StopAsync and DisposeAsync no longer
            // reach this connection.
            _connection = null;
            await connection.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_connection is { } connection) await connection.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        if (_connection is { } connection) await connection.DisposeAsync().ConfigureAwait(false);
    }

    private Task OnMessageAsync(IBelritraHubConnection connection, ChannelWriter<ProviderIncomingDelivery> writer, JsonElement payload)
    {
        WaMessage? source;
        // Malformed JSON leaves source null, and that null is still passed on to TryMap.
        try { source = payload.Deserialize<WaMessage>(BelritraJson.Options); }
        catch (JsonException) { source = null; }
        if (!BelritraIncomingMessageMapper.TryMap(source!, DateTimeOffset.UtcNow, out var message, out var reason))
        {
            _logger.LogWarning(ProviderLogEvents.IncomingMessageRejected, "Belritra incoming message rejected. Reason={Reason}", reason);
            return Task.CompletedTask;
        }
        if (BelritraIncomingMessageMapper.IsUnsupportedDestination(message!.ProviderConversationId!))
        {
            _logger.LogInformation(ProviderLogEvents.IncomingMessageIgnored, "Belritra incoming message ignored for an unsupported destination.");
            return Task.CompletedTask;
        }

        // An id already stored or still being handled is not handed out again.
        var eventId = message.ProviderEventId!;
        // Any state other than Reserved means the id is already committed or is still being
        // handled elsewhere.
        if (_deduplicator.Reserve(eventId, DateTimeOffset.UtcNow).State != EventReservationState.Reserved)
        {
            _logger.LogInformation(ProviderLogEvents.IncomingMessageDuplicate, "Belritra incoming message duplicate skipped.");
            return Task.CompletedTask;
        }
        var delivery = new ProviderIncomingDelivery(
            message,
            async ct =>
            {
                // The commit runs before the acknowledgement call, so it is recorded even if that
                // call throws.
                _deduplicator.Commit(eventId, DateTimeOffset.UtcNow);
                // The acknowledgement goes through the connection that received the message, not
                // through whatever _connection holds later.
                await connection.InvokeAsync(AcknowledgeMethod, eventId, ct).ConfigureAwait(false);
            },
            _ =>
            {
                _deduplicator.Release(eventId);
                return ValueTask.CompletedTask;
            });
        // A failed write means the channel is complete, so the reservation is released and a
        // redelivery can pass later.
        if (!writer.TryWrite(delivery)) _deduplicator.Release(eventId);
        return Task.CompletedTask;
    }

    private void SetState(BelritraConnectionState state, Exception? error = null)
    {
        State = state;
        _logger.LogInformation(ProviderLogEvents.IncomingConnectionState, "Belritra realtime connection state {State}.", state);
        // The cast carries the numeric state value into the provider enum, and only the
        // exception's type name is reported.
        _health.Report(new ProviderRealtimeHealthUpdate("Belritra", (ProviderRealtimeConnectionState)state, FailureType: error?.GetType().Name));
        // The event is raised on the thread that changed the state, which may be a SignalR
        // callback.
        ConnectionStateChanged?.Invoke(this, new BelritraConnectionStateChanged(state, error));
    }
}
