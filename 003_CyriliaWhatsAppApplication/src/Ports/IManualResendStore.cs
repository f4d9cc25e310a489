namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>Operator-initiated replay. Implementations must only clone a transient template send and
/// insert an operator attribution atomically with a new outbound row protected by a unique idempotency
/// key.</summary>
public interface IManualResendStore
{
    /// <summary>
    /// Returns the new outbound id; repeating a call with the same idempotency key collides on the
    /// unique key and does not create a second resend.
    /// </summary>
    Task<long> CreateAsync(
        long originalMessageId,
        string recipientAddress,
        byte[] idempotencyKey,
        CancellationToken cancellationToken);
}
