using System.Threading;
using System.Threading.Tasks;

namespace Cyrilia.WhatsApp.Provider.Abstractions;

/// <summary>
/// This contract addresses only device and recipient, and carries no reference id, priority, reply
/// id or recipient kind.
/// </summary>
public interface IWhatsAppProvider
{
    Task<ProviderSendResult> SendTextAsync(
        string deviceId,
        string recipient,
        string text,
        CancellationToken cancellationToken);
}

/// <summary>
/// The request form also distinguishes private recipients from group recipients.
/// </summary>
public interface IWhatsAppProviderTextSender
{
    Task<ProviderSendResult> SendTextAsync(ProviderTextSendRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Accepted (8) is distinct from Success (0), so any success check must decide whether to include
/// it.
/// </summary>
public enum ProviderResultClass : byte
{
    Success = 0,
    TransientFailure = 1,
    PermanentFailure = 2,
    RecipientUnreachable = 3,
    Unauthorized = 4,
    DeviceOffline = 5,
    RateLimited = 6,
    UnknownFailure = 7,
    Accepted = 8,
}

/// <summary>
/// Selects the target capability without changing the provider authority or
/// credentials.
/// </summary>
public enum ProviderRecipientKind : byte
{
    /// <summary>WhatsApp private conversation.</summary>
    Private = 1,

    /// <summary>WhatsApp group conversation.</summary>
    Group = 2,
}

/// <summary>
/// Provider-neutral campaign send request. It describes WhatsApp delivery only
/// and deliberately contains no channel-profile authorization or resolution.
/// </summary>
public sealed record ProviderTextSendRequest(
    string DeviceId,
    ProviderRecipientKind RecipientKind,
    string Recipient,
    string Text,
    string ReferenceId,
    int Priority = 0,
    string? ReplyMessageId = null);
