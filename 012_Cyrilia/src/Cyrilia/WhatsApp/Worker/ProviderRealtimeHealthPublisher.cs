using Cyrilia.WhatsApp.Application.Diagnostics;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Provider.Abstractions;
using Microsoft.Extensions.Logging;

namespace Cyrilia.WhatsApp.Worker;

/// <summary>
/// Stores the realtime client's state reports under this Worker's identity, one after another in
/// report order; Report does not wait, and a report that can't be stored is logged.
/// </summary>
internal sealed class ProviderRealtimeHealthPublisher(IProviderRealtimeHealthStore store, WorkerHeartbeatIdentity worker, ILogger logger)
    : IProviderRealtimeHealthReporter
{
    private readonly Lock gate = new();
    private Task last = Task.CompletedTask;

    public void Report(ProviderRealtimeHealthUpdate update)
    {
        lock (gate)
        {
            last = last.ContinueWith(async _ =>
            {
                try { await store.PublishAsync(worker, update, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception exception)
                {
                    logger.LogWarning(exception, "Provider realtime state {State} could not be stored.", update.State);
                }
            }, TaskScheduler.Default).Unwrap();
        }
    }
}
