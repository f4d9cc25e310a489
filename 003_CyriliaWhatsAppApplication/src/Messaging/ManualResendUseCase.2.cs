/*
 * Validates a manual resend request, derives a SHA-256 fingerprint of the message, the trimmed
 * recipient and the action id, and passes them to the store, returning the store's long result.
 */
namespace Cyrilia.WhatsApp.Application.Messaging;

using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;
using System.Text;
public sealed class ManualResendUseCase(IManualResendStore store)
{
    /// <summary>
    /// The same action, message and recipient always give the same fingerprint. For example,
    /// message 42 and recipient " abc " hash "manual-resend|42|abc|" plus the action id as 32 hex
    /// digits.
    /// </summary>
    public Task<long> ExecuteAsync(Guid actionId, long originalMessageId, string recipientAddress, CancellationToken cancellationToken)
    { if (actionId == Guid.Empty) throw new ArgumentException("A stable resend action identifier is required.", nameof(actionId)); if (originalMessageId <= 0) throw new ArgumentOutOfRangeException(nameof(originalMessageId)); if (string.IsNullOrWhiteSpace(recipientAddress)) throw new ArgumentException("Recipient is required.", nameof(recipientAddress)); string source = $"manual-resend|{originalMessageId}|{recipientAddress.Trim()}|{actionId:N}"; byte[] fingerprint=CryptoCompat.Sha256(Encoding.UTF8.GetBytes(source)); return store.CreateAsync(originalMessageId, recipientAddress.Trim(), fingerprint, cancellationToken); }
}
