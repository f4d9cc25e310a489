/*
 * Defines a sink for realtime connection health updates and the connection states those updates
 * can report.
 */
namespace Cyrilia.WhatsApp.Provider.Abstractions;

public interface IProviderRealtimeHealthReporter
{
    void Report(ProviderRealtimeHealthUpdate update);
}

public enum ProviderRealtimeConnectionState
{
    Disabled = 0,
    WaitingForAuthentication = 1,
    Connecting = 2,
    Connected = 3,
    Reconnecting = 4,
    ConnectionGap = 5,
    Disconnected = 6,
}
