/*
 * Worker health levels as ints; an unset value defaults to 0, which is Healthy.
 */
namespace Cyrilia.WhatsApp.Application.Diagnostics;

public enum WorkerHealthState : int
{
    Healthy = 0,
    Degraded = 1,
    Unresponsive = 2,
    Transitioning = 3,
    Stopped = 4,
    NotInstalled = 5,
    DatabaseUnavailable = 6,
    Unknown = 7
}
