/*
 * Reads and controls one Windows service by name through ServiceController, serving both a status
 * reader and a start and stop controller. ReadStatusAsync does one synchronous status read, maps
 * it with MapStatus, and turns service-manager failures into an in-band status and error code
 * through StatusForReadFailure. ReadAsync narrows that status to a smaller state set. StartAsync
 * and StopAsync share ChangeStateAsync, which checks the current status and sends a command only
 * when needed. It then polls with WaitForStatusAsync until the target status is reached or the
 * timeout runs out.
 */
using System.ComponentModel;
using System.ServiceProcess;
using Cyrilia.WhatsApp.Application.Diagnostics;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Updates;

namespace Cyrilia.WhatsApp.Infrastructure.Windows.Updates;

public sealed class WindowsWorkerServiceController(string serviceName = "Cyrilia.WhatsApp.Worker") : IWorkerServiceController, IWorkerServiceStatusReader
{
    private readonly string _serviceName = serviceName;

    public async Task<WorkerServiceState> ReadAsync(CancellationToken cancellationToken)
    {
        var status = await ReadStatusAsync(cancellationToken).ConfigureAwait(false);
        // Paused, PausePending, ContinuePending, AccessDenied and ControlManagerError all become
        // Unknown, so ReadAsync callers cannot tell a permission failure from a paused service.
        return status.Status switch
        {
            WorkerServiceStatus.Running => WorkerServiceState.Running,
            WorkerServiceStatus.Stopped => WorkerServiceState.Stopped,
            WorkerServiceStatus.NotInstalled => WorkerServiceState.NotInstalled,
            WorkerServiceStatus.StartPending => WorkerServiceState.StartPending,
            WorkerServiceStatus.StopPending => WorkerServiceState.StopPending,
            _ => WorkerServiceState.Unknown
        };
    }

    public Task<WorkerServiceStatusSnapshot> ReadStatusAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked only once, before the read; the read itself is synchronous and
        // the method returns an already completed task.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            using var controller = new ServiceController(_serviceName);
            // A null error code marks a successful read.
            return Task.FromResult(new WorkerServiceStatusSnapshot(
                _serviceName,
                MapStatus(controller.Status),
                DateTime.UtcNow,
                null));
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            // A Windows service can disappear, be disabled, or become inaccessible after this read; callers
            // get an in-band status rather than an exception.
            var status = StatusForReadFailure(exception);
            // The code string follows the mapped status, so a Win32 error 1060 anywhere in the
            // chain gives SERVICE_NOT_INSTALLED, and a failure with no Win32Exception gives
            // SERVICE_CONTROL_MANAGER_ERROR.
            var code = status switch
            {
                WorkerServiceStatus.NotInstalled => "SERVICE_NOT_INSTALLED",
                WorkerServiceStatus.AccessDenied => "SERVICE_ACCESS_DENIED",
                _ => "SERVICE_CONTROL_MANAGER_ERROR"
            };
            return Task.FromResult(new WorkerServiceStatusSnapshot(_serviceName, status, DateTime.UtcNow, code));
        }
    }

    public Task StopAsync(TimeSpan timeout, CancellationToken cancellationToken) => ChangeStateAsync(false, timeout, cancellationToken);

    public Task StartAsync(TimeSpan timeout, CancellationToken cancellationToken) => ChangeStateAsync(true, timeout, cancellationToken);

    private async Task ChangeStateAsync(bool start, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var service = new ServiceController(_serviceName);
        try
        {
            // Refresh followed by a discarded Status read forces the service lookup inside this
            // try, so a missing service surfaces here; other failures, such as access denied,
            // propagate to the caller.
            service.Refresh();
            _ = service.Status;
        }
        catch (InvalidOperationException exception) when (StatusForReadFailure(exception) == WorkerServiceStatus.NotInstalled)
        {
            // Stopping a service that is not installed counts as done, but starting one fails.
            if (start) throw new InvalidOperationException($"Windows service '{_serviceName}' is not installed.");
            return;
        }
        if (start && service.Status == ServiceControllerStatus.Running) return;
        if (!start && service.Status == ServiceControllerStatus.Stopped) return;
        // A service still starting is first awaited to Running before it is stopped, with its own
        // full timeout, so a stop can wait up to twice the timeout.
        if (!start && service.Status == ServiceControllerStatus.StartPending) await WaitForStatusAsync(service, ServiceControllerStatus.Running, timeout, cancellationToken).ConfigureAwait(false);
        // A command is sent only when the service is not already moving toward the target; a
        // pending start or stop is just awaited. Status is the value cached by the last Refresh.
        if (start && service.Status != ServiceControllerStatus.StartPending) service.Start();
        else if (!start && service.Status != ServiceControllerStatus.StopPending) service.Stop();
        var desired = start ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        await WaitForStatusAsync(service, desired, timeout, cancellationToken).ConfigureAwait(false);
    }

    private async Task WaitForStatusAsync(ServiceController service, ServiceControllerStatus desired, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Each pass delays 250 ms before checking, so a one-second timeout allows about four
        // checks; a zero or negative timeout skips the loop and throws at once.
        var stopAt = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < stopAt)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            service.Refresh();
            if (service.Status == desired) return;
        }
        throw new TimeoutException($"Windows service '{_serviceName}' did not reach {desired} within {timeout}.");
    }

    /// <summary>
    /// Walks the InnerException chain and uses the first Win32Exception found: 5 maps to
    /// AccessDenied, 1060 to NotInstalled, and any other code to ControlManagerError.
    /// </summary>
    private static WorkerServiceStatus StatusForReadFailure(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is Win32Exception win32)
            {
                return win32.NativeErrorCode switch
                {
                    5 => WorkerServiceStatus.AccessDenied,
                    1060 => WorkerServiceStatus.NotInstalled,
                    _ => WorkerServiceStatus.ControlManagerError
                };
            }
        }
        return WorkerServiceStatus.ControlManagerError;
    }

    /// <summary>
    /// Any value outside these seven cases falls to ControlManagerError.
    /// </summary>
    private static WorkerServiceStatus MapStatus(ServiceControllerStatus status) => status switch
    {
        ServiceControllerStatus.Stopped => WorkerServiceStatus.Stopped,
        ServiceControllerStatus.Running => WorkerServiceStatus.Running,
        ServiceControllerStatus.Paused => WorkerServiceStatus.Paused,
        ServiceControllerStatus.PausePending => WorkerServiceStatus.PausePending,
        ServiceControllerStatus.ContinuePending => WorkerServiceStatus.ContinuePending,
        ServiceControllerStatus.StartPending => WorkerServiceStatus.StartPending,
        ServiceControllerStatus.StopPending => WorkerServiceStatus.StopPending,
        _ => WorkerServiceStatus.ControlManagerError
    };
}
