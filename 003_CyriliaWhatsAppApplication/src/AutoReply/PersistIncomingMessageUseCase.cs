/*
 * Validates an incoming message envelope and hands it to the incoming-message store.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;
namespace Cyrilia.WhatsApp.Application.AutoReply;
public sealed class PersistIncomingMessageUseCase
{
    private IIncomingMessageStore store;
    public PersistIncomingMessageUseCase(IIncomingMessageStore store) { this.store = store; }
    /// <summary>
    /// The envelope goes through Guard.NotNull, and a blank ProviderMessageId throws
    /// ArgumentException before the store is called.
    /// </summary>
    public Task<IncomingPersistResult> ExecuteAsync(IncomingMessageEnvelope message,CancellationToken cancellationToken) { Guard.NotNull(message,"message"); if(string.IsNullOrWhiteSpace(message.ProviderMessageId)) throw new ArgumentException("ProviderMessageId is required.","message"); return store.PersistAsync(message,cancellationToken); }
}
