namespace Cyrilia.WhatsApp.Provider.Abstractions
{
    /// <summary>
    /// ConnectionGap is kept apart from Reconnecting and Disconnected so that possibly missed
    /// events can be reported.
    /// </summary>
    public enum ProviderRealtimeConnectionState
    {
        Disabled,
        WaitingForAuthentication,
        Connecting,
        Connected,
        Reconnecting,
        ConnectionGap,
        Disconnected,
    }

    /// <summary>
    /// Reports bounded realtime connection state without exposing a live channel,
    /// callback URL, or infrastructure type to callers.
    /// </summary>
    public interface IProviderRealtimeHealthReporter
    {
        /// <summary>
        /// Push-only and synchronous; callers never receive the live channel.
        /// </summary>
        void Report(ProviderRealtimeHealthUpdate update);
    }
}
