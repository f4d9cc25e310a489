/*
 * Declares the sending contracts: a base text sender addressed by device and recipient, an
 * optional extended sender for group text, files, stickers and vCards, and a request-object text
 * sender. Every send returns a ProviderSendResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Provider.Abstractions
{
    /// <summary>
    /// Numbering starts at 1, so a default value of 0 matches neither Private nor Group.
    /// </summary>
    public enum ProviderRecipientKind : byte
    {
        Private = 1,
        Group = 2
    }

    public interface IWhatsAppProvider
    {
        /// <summary>
        /// recipient is a plain string here; the recipient kind is not passed.
        /// </summary>
        Task<ProviderSendResult> SendTextAsync(string deviceId, string recipient, string text, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Optional capability for senders that need bound provider session IDs, reply context, and
    /// existing provider media/contact endpoints.
    /// </summary>
    public interface IWhatsAppProviderExtendedSender
    {
        /// <summary>
        /// replyMessageId is nullable, so a group message can be sent without reply context, and
        /// priority is passed through as a raw integer.
        /// </summary>
        Task<ProviderSendResult> SendGroupTextAsync(string deviceId, string groupId, string text, string referenceId, int priority, string? replyMessageId, CancellationToken cancellationToken);
        Task<ProviderSendResult> SendFileAsync(ProviderFileSendRequest request, CancellationToken cancellationToken);
        Task<ProviderSendResult> SendStickerAsync(ProviderFileSendRequest request, CancellationToken cancellationToken);
        Task<ProviderSendResult> SendVCardAsync(ProviderVCardSendRequest request, CancellationToken cancellationToken);
    }

    public interface IWhatsAppProviderTextSender
    {
        /// <summary>
        /// Takes a single request object instead of separate arguments, unlike
        /// IWhatsAppProvider.SendTextAsync.
        /// </summary>
        Task<ProviderSendResult> SendTextAsync(ProviderTextSendRequest request, CancellationToken cancellationToken);
    }
}
