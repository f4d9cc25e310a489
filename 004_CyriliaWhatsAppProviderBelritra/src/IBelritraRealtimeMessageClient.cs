/*
 * Defines the public contract for a realtime incoming-message source that reports its connection
 * state and raises an event on each change.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Provider.Belritra;

public enum BelritraConnectionState
{
    /// <summary>
    /// ConnectionGap is a separate state from Reconnecting and Disconnected, so consumers can tell
    /// these three situations apart.
    /// </summary>
    Disabled, WaitingForAuthentication, Connecting, Connected,
    Reconnecting, ConnectionGap, Disconnected
}

public interface IBelritraRealtimeMessageClient
    : IWhatsAppProviderIncomingSource, IAsyncDisposable
{
    BelritraConnectionState State { get; }
    event EventHandler<BelritraConnectionStateChanged> ConnectionStateChanged;
    Task StopAsync(CancellationToken cancellationToken);
}
