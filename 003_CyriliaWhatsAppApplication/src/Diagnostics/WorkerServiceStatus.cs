/*
 * Worker service states as ints; an unset value defaults to 0, which is NotInstalled, not Stopped.
 */
namespace Cyrilia.WhatsApp.Application.Diagnostics;

public enum WorkerServiceStatus : int
{
    NotInstalled = 0,
    Stopped = 1,
    Running = 2,
    StartPending = 3,
    StopPending = 4,
    Paused = 5,
    PausePending = 6,
    ContinuePending = 7,
    AccessDenied = 8,
    Unknown = 9
}
