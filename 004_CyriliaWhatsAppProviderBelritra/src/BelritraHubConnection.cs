/*
 * Wraps a SignalR hub connection behind an interface and a factory so callers can build a
 * connection from a hub URI, an async access-token callback and a reconnect policy. Hub payloads
 * reach handlers as raw JsonElement values, and connection lifecycle changes arrive through async
 * events.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace Cyrilia.WhatsApp.Provider.Belritra;
internal enum EventReservationState { Reserved, InFlight, Committed }
/// <summary>
/// The token callback is a ValueTask function, so it can hand back a cached token without
/// allocating a Task.
/// </summary>
internal interface IBelritraHubConnectionFactory{IBelritraHubConnection Create(Uri hubUri,Func<ValueTask<string>> accessTokenProvider,IRetryPolicy reconnectPolicy);}
internal interface IBelritraHubConnection:IAsyncDisposable
{
    event Func<Exception?,Task> Reconnecting;
    event Func<string?,Task> Reconnected;
    event Func<Exception?,Task> Closed;
    /// <summary>
    /// Registers a handler for one hub method name; the returned IDisposable is the registration
    /// handle.
    /// </summary>
    IDisposable On(string methodName, Func<JsonElement,Task> handler);
    Task InvokeAsync(string methodName,string argument,CancellationToken cancellationToken);
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}
