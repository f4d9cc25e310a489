using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Provider.Abstractions;

/// <summary>
/// Supplies media and conversation primitives beside the historical provider
/// primitives. Campaign/media domain code remains responsible for permission
/// checks, storage validation, and recipient eligibility.
/// </summary>
public interface IWhatsAppProviderExtendedSender
{
    /// <summary>
    /// Takes the same fields as ProviderTextSendRequest as separate parameters, with the group
    /// implied instead of a recipient kind.
    /// </summary>
    Task<ProviderSendResult> SendGroupTextAsync(
        string deviceId,
        string groupId,
        string text,
        string referenceId,
        int priority,
        string? replyMessageId,
        CancellationToken cancellationToken);

    Task<ProviderSendResult> SendFileAsync(ProviderFileSendRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Stickers reuse the file request shape.
    /// </summary>
    Task<ProviderSendResult> SendStickerAsync(ProviderFileSendRequest request, CancellationToken cancellationToken);

    Task<ProviderSendResult> SendVCardAsync(ProviderVCardSendRequest request, CancellationToken cancellationToken);
}
