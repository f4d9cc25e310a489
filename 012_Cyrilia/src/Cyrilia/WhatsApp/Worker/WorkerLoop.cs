using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Cyrilia.WhatsApp.Worker;

/// <summary>
/// Runs one named pass at start and then every interval until the service stops. A failing pass
/// is logged and the next tick runs it again; onStop runs once after the loop has ended, and its
/// failure is logged too.
/// </summary>
internal sealed class WorkerLoop(
    string name,
    TimeSpan interval,
    Func<CancellationToken, Task> pass,
    ILogger logger,
    Func<CancellationToken, Task>? onStop = null) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(interval);
        do
        {
            try { await pass(stoppingToken).ConfigureAwait(false); }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogError(exception, "Worker pass {Pass} failed; it runs again in {Interval}.", name, interval);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        if (onStop is null) return;
        try { await onStop(cancellationToken).ConfigureAwait(false); }
        catch (Exception exception)
        {
            logger.LogError(exception, "Worker pass {Pass} could not record the stop.", name);
        }
    }
}
