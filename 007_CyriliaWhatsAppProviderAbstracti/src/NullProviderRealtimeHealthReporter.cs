/*
 * Do-nothing health reporter: Report discards every update, and the private constructor makes the
 * shared Instance the only instance.
 */
namespace Cyrilia.WhatsApp.Provider.Abstractions
{
    public sealed class NullProviderRealtimeHealthReporter : IProviderRealtimeHealthReporter
    {
        public static NullProviderRealtimeHealthReporter Instance { get; } = new NullProviderRealtimeHealthReporter();

        private NullProviderRealtimeHealthReporter()
        {
        }

        public void Report(ProviderRealtimeHealthUpdate update)
        {
        }
    }
}
