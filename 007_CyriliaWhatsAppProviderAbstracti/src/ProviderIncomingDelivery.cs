/*
 * Wraps a received message with two caller-supplied callbacks, acknowledge and release, and lets
 * only the first of them run. An int flag claimed atomically settles the delivery once, so later
 * calls from any thread complete at once without invoking anything.
 */
namespace Cyrilia.WhatsApp.Provider.Abstractions
{
    public sealed class ProviderIncomingDelivery
    {
        private readonly System.Func<System.Threading.CancellationToken, System.Threading.Tasks.ValueTask> _acknowledge;
        private readonly System.Func<System.Threading.CancellationToken, System.Threading.Tasks.ValueTask> _release;

        /// <summary>
        /// 0 while unsettled, 1 once AcknowledgeAsync or ReleaseAsync has claimed it; it never
        /// returns to 0.
        /// </summary>
        private int _settled;

        public ProviderIncomingDelivery(
            ProviderIncomingMessage message,
            System.Func<System.Threading.CancellationToken, System.Threading.Tasks.ValueTask> acknowledge,
            System.Func<System.Threading.CancellationToken, System.Threading.Tasks.ValueTask> release)
        {
            Message = message ?? throw new System.ArgumentNullException(nameof(message));
            _acknowledge = acknowledge ?? throw new System.ArgumentNullException(nameof(acknowledge));
            _release = release ?? throw new System.ArgumentNullException(nameof(release));
        }

        public ProviderIncomingMessage Message { get; }

        public System.Threading.Tasks.ValueTask AcknowledgeAsync(System.Threading.CancellationToken cancellationToken)
        {
            // Only the caller that swaps 0 to 1 proceeds, so calling Acknowledge and then Release
            // runs just the acknowledge callback. The flag is set before the callback runs, so a
            // failing callback still leaves the delivery settled.
            if (System.Threading.Interlocked.CompareExchange(ref _settled, 1, 0) != 0)
            {
                return new System.Threading.Tasks.ValueTask();
            }

            return _acknowledge(cancellationToken);
        }

        public System.Threading.Tasks.ValueTask ReleaseAsync(System.Threading.CancellationToken cancellationToken)
        {
            if (System.Threading.Interlocked.CompareExchange(ref _settled, 1, 0) != 0)
            {
                return new System.Threading.Tasks.ValueTask();
            }

            return _release(cancellationToken);
        }
    }
}
