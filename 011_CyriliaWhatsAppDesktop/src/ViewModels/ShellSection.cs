/*
 * Identifies the sections of the application shell, one value per area.
 */
namespace Cyrilia.WhatsApp.Desktop.ViewModels;

public enum ShellSection
{
    Dashboard,
    Reports,
    Accounts,
    Messages,
    IncomingMessages,
    Groups,
    Templates,
    AutoReply,
    Scheduler,
    Documents,
    Provider,
    Settings,
    SourceExchangeRates,
    WorkerService
}
