/*
 * Reads and changes the state of one Windows service through ServiceController; the service name
 * comes from the constructor. ReadStatusAsync builds a timestamped snapshot and turns Win32 read
 * failures into a NotInstalled, AccessDenied or generic error status with a code instead of
 * throwing. ReadAsync narrows that snapshot to WorkerServiceState. StartAsync and StopAsync share
 * ChangeStateAsync, which skips work when the service is already in the target state. Otherwise it
 * sends Start or Stop through ServiceControlAuthorization, then polls with WaitForStatusAsync
 * until the target state is reached or the timeout runs out.
 */
using System.ComponentModel;
using System.Security.Principal;
using System.ServiceProcess;
using Cyrilia.WhatsApp.Application.Diagnostics;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Updates;

namespace Cyrilia.WhatsApp.Infrastructure.Windows.Updates;

public sealed class WindowsWorkerServiceController : IWorkerServiceController, IWorkerServiceStatusReader
{
    private readonly string serviceName;

    public WindowsWorkerServiceController(string serviceName = "Cyrilia.WhatsApp.Worker")
    {
        this.serviceName = serviceName;
    }

    public async Task<WorkerServiceState> ReadAsync(CancellationToken cancellationToken)
    {
        var snapshot = await ReadStatusAsync(cancellationToken).ConfigureAwait(false);
        // Paused, PausePending, ContinuePending, AccessDenied and any other status fall to the
        // default arm and become Unknown.
        return snapshot.Status switch
        {
            WorkerServiceStatus.NotInstalled => WorkerServiceState.NotInstalled,
            WorkerServiceStatus.Stopped => WorkerServiceState.Stopped,
            WorkerServiceStatus.Running => WorkerServiceState.Running,
            WorkerServiceStatus.StartPending => WorkerServiceState.StartPending,
            WorkerServiceStatus.StopPending => WorkerServiceState.StopPending,
            _ => WorkerServiceState.Unknown
        };
    }

    public Task<WorkerServiceStatusSnapshot> ReadStatusAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // A new controller on each call means the status is read fresh, and reading Status is
            // where a missing or inaccessible service throws.
            using var service = new ServiceController(serviceName);
            // A null error code marks a successful read.
            return Task.FromResult(new WorkerServiceStatusSnapshot(serviceName, MapStatus(service.Status), DateTime.UtcNow, null));
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            // For these two exception types the caller gets a snapshot carrying an error code
            // instead of an exception. Cancellation before the read and other exception types
            // still propagate.
            var status = StatusForReadFailure(exception);
            var code = status switch
            {
                WorkerServiceStatus.NotInstalled => "SERVICE_NOT_INSTALLED",
                WorkerServiceStatus.AccessDenied => "SERVICE_ACCESS_DENIED",
                _ => "SERVICE_CONTROL_MANAGER_ERROR"
            };
            return Task.FromResult(new WorkerServiceStatusSnapshot(serviceName, status, DateTime.UtcNow, code));
        }
    }

    public Task StopAsync(TimeSpan timeout, CancellationToken cancellationToken) => ChangeStateAsync(false, timeout, cancellationToken);
    public Task StartAsync(TimeSpan timeout, CancellationToken cancellationToken) => ChangeStateAsync(true, timeout, cancellationToken);

    private async Task ChangeStateAsync(bool start, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var service = new ServiceController(serviceName);
        // A missing service shows up as the InvalidOperationException on the first Status read.
        // Stopping it is a no-op, but starting it throws. Other read failures propagate.
        try { _ = service.Status; }
        catch (InvalidOperationException exception) when (StatusForReadFailure(exception) == WorkerServiceStatus.NotInstalled)
        {
            if (start)
                throw new InvalidOperationException($"Windows service '{serviceName}' is not installed.");
            return;
        }
        // Already in the target state, so there is nothing to send and nothing to wait for.
        if (start && service.Status == ServiceControllerStatus.Running) return;
        if (!start && service.Status == ServiceControllerStatus.Stopped) return;

        // A stop requested while the service is still starting first waits for Running, so Stop is
        // sent to a running service. This wait honours the caller's token.
        if (!start && service.Status == ServiceControllerStatus.StartPending)
            await WaitForStatusAsync(service, ServiceControllerStatus.Running, timeout, cancellationToken).ConfigureAwait(false);

        // If a start is already pending, no second Start is sent and the code goes straight to the
        // final wait.
        if (start && service.Status != ServiceControllerStatus.StartPending)
        {
            // Start is sent with restart: true and a callback that runs the elevated
            // file-permission repair when Windows denies access.
            await ServiceControlAuthorization.ExecuteAsync(
                serviceName,
                restart: true,
                service.Start,
                cancellationToken,
                onWindowsAccessDeniedAsync: token => WorkerBinaryAccessRepair.RepairAsync(serviceName, token)).ConfigureAwait(false);
        }
        else if (!start && service.Status != ServiceControllerStatus.StopPending)
        {
            // A stop that is already pending is likewise not sent again.
            await ServiceControlAuthorization.ExecuteAsync(serviceName, restart: false, service.Stop, cancellationToken).ConfigureAwait(false);
        }

        var desired = start ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        // The final wait ignores the caller's token, so once a control request has been sent the
        // method waits for the target state or the timeout instead of giving up midway.
        await WaitForStatusAsync(service, desired, timeout, CancellationToken.None).ConfigureAwait(false);
    }

    private async Task WaitForStatusAsync(ServiceController service, ServiceControllerStatus desired, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Example: a 10 s timeout allows about 40 polls of 250 ms each. A zero or negative timeout
        // skips the loop and throws at once.
        var stopAt = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < stopAt)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            // ServiceController caches Status, so without Refresh the loop would keep seeing the
            // old value.
            service.Refresh();
            if (service.Status == desired) return;
        }
        throw new System.TimeoutException($"Windows service '{serviceName}' did not reach {desired} within {timeout}.");
    }

    private static WorkerServiceStatus StatusForReadFailure(Exception exception)
    {
        // Walks the InnerException chain because the Win32Exception can arrive wrapped in
        // ServiceController's InvalidOperationException. The first one found decides the result: 5
        // gives AccessDenied, 1060 gives NotInstalled, and anything else, or no Win32Exception at
        // all, gives Unknown.
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is System.ComponentModel.Win32Exception win32) return win32.NativeErrorCode switch
            {
                5 => WorkerServiceStatus.AccessDenied,
                1060 => WorkerServiceStatus.NotInstalled,
                _ => WorkerServiceStatus.Unknown
            };
        }
        return WorkerServiceStatus.Unknown;
    }
    private static WorkerServiceStatus MapStatus(ServiceControllerStatus status) => status switch
    {
        ServiceControllerStatus.Stopped => WorkerServiceStatus.Stopped,
        ServiceControllerStatus.Running => WorkerServiceStatus.Running,
        ServiceControllerStatus.StartPending => WorkerServiceStatus.StartPending,
        ServiceControllerStatus.StopPending => WorkerServiceStatus.StopPending,
        ServiceControllerStatus.Paused => WorkerServiceStatus.Paused,
        ServiceControllerStatus.PausePending => WorkerServiceStatus.PausePending,
        ServiceControllerStatus.ContinuePending => WorkerServiceStatus.ContinuePending,
        _ => WorkerServiceStatus.Unknown
    };
}
