/*
 * Checks an operator's resend request and asks the store to create the resend under a SHA-256 key.
 * The key is built from the original message id, the trimmed recipient and the action id, so
 * repeating the same action yields the same key.
 */
using System.Text;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Messaging;

/// <summary>Explicit operator resend.</summary>
public sealed class ManualResendUseCase
{
    private readonly IManualResendStore store;
    public ManualResendUseCase(IManualResendStore store) { this.store = store; }
    public Task<long> ExecuteAsync(Guid actionId, long originalMessageId, string recipientAddress, CancellationToken cancellationToken)
    {
        if (actionId == Guid.Empty) throw new ArgumentException("A stable resend action identifier is required.", nameof(actionId));
        if (originalMessageId <= 0) throw new ArgumentOutOfRangeException(nameof(originalMessageId));
        if (string.IsNullOrWhiteSpace(recipientAddress)) throw new ArgumentException("Recipient is required.", nameof(recipientAddress));
        // The action id uses the N format, which is 32 hex digits with no hyphens. For message 42
        // and recipient " +100 ", the material is manual-resend|42|+100|<those digits>. The same
        // trimmed recipient goes to the store.
        string material = "manual-resend|" + originalMessageId + "|" + recipientAddress.Trim() + "|" + actionId.ToString("N");
        return store.CreateAsync(originalMessageId, recipientAddress.Trim(), CryptoCompat.Sha256(Encoding.UTF8.GetBytes(material)), cancellationToken);
    }
}
