/*
 * Turns a claimed system-owned Auto Reply request into response text and completes it through the
 * queue store. ExecuteAsync takes the text from the request's static text, a menu built from the
 * catalog's active services, or a notification activation result. It throws
 * InvalidOperationException for missing inputs or an unhandled action code. It then hashes a key
 * fixed by the request ID and passes it with the text to the queue store, returning the outbound
 * message ID and text.
 */
using System.Globalization;
using System.Text;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.AutoReply;

namespace Cyrilia.WhatsApp.Application.AutoReply;

/// <summary>Handles system-owned Auto Reply requests.</summary>
public sealed class HandleSystemAutoReplyUseCase
{
    private readonly IAutoReplyCatalogStore _catalogStore;
    private readonly IAutoReplyRequestQueueStore _queueStore;
    private readonly INotificationActivationStore _activationStore;

    /// <summary>Initializes the use case.</summary>
    public HandleSystemAutoReplyUseCase(
        IAutoReplyCatalogStore catalogStore,
        IAutoReplyRequestQueueStore queueStore,
        INotificationActivationStore activationStore)
    {
        _catalogStore = catalogStore;
        _queueStore = queueStore;
        _activationStore = activationStore;
    }

    /// <summary>Handles one system-owned Auto Reply request idempotently.</summary>
    public async Task<SystemAutoReplyHandleResult> ExecuteAsync(
        ClaimedAutoReplyRequest request,
        CancellationToken cancellationToken)
    {
        string responseText;
        switch (request.HandlerKind)
        {
            case AutoReplyHandlerKind.StaticText:
                if (string.IsNullOrWhiteSpace(request.StaticText))
                {
                    throw new InvalidOperationException("Static Auto Reply command has no response text.");
                }

                responseText = request.StaticText!;
                break;
            // This case is reached only when HandlerKind is not StaticText. The action code is
            // compared ordinally, so a value that differs in case or culture does not match.
            case var _ when request.ActionCode.Equals("System.Menu", StringComparison.Ordinal):
                responseText = await BuildMenuAsync(cancellationToken).ConfigureAwait(false);
                break;
            case var _ when request.ActionCode.Equals("Notification.Activate", StringComparison.Ordinal):
                if (string.IsNullOrWhiteSpace(request.RequesterPhone))
                {
                    throw new InvalidOperationException("Activation requester phone is missing.");
                }
                var activated = await _activationStore.ActivateAsync(
                    request.NotificationAccountId,
                    request.RequesterPhone!,
                    "WhatsappMessages",
                    cancellationToken).ConfigureAwait(false);
                // The first message is used when ActivateAsync returns true and the second
                // otherwise, so either way the request completes normally.
                responseText = activated
                    ? "تم تفعيل خدمة الإشعارات بنجاح."
                    : "لقد تم تفعيل خدمة الإشعارات مسبقاً.";
                break;
            default:
                throw new InvalidOperationException(
                    $"System Auto Reply handler is not implemented for '{request.ActionCode}'.");
        }

        // The key depends only on the request ID, so handling the same request again yields the
        // same hash. For example, request 42 gives "AutoReply|42|Response|1".
        var idempotencyKey = $"AutoReply|{request.AutoReplyRequestId}|Response|1";
        var keyHash = CryptoCompat.Sha256(Encoding.UTF8.GetBytes(idempotencyKey));
        var outboundId = await _queueStore
            .CompleteWithTextResponseAsync(request, responseText, keyHash, cancellationToken)
            .ConfigureAwait(false);
        return new SystemAutoReplyHandleResult(outboundId, responseText);
    }

    private async Task<string> BuildMenuAsync(CancellationToken cancellationToken)
    {
        var commands = await _catalogStore
            .ListActiveServicesAsync(cancellationToken)
            .ConfigureAwait(false);
        var builder = new StringBuilder();
        builder.AppendLine("خدمات الرد الآلي المتوفرة:");
        foreach (var command in commands)
        {
            // Commands without a legacy number show their action code instead. The invariant
            // culture keeps a number such as 3 rendered as "3" under any thread culture.
            var number = command.LegacyNumber?.ToString(CultureInfo.InvariantCulture) ?? command.ActionCode;
            builder.Append("أرسل *").Append(number).Append("* لمعرفة ").AppendLine(command.ServiceName);
        }

        // TrimEnd drops the newline left by the final AppendLine. With no active services, the
        // menu is only the header line.
        return builder.ToString().TrimEnd();
    }
}

/// <summary>Result of executing a system-owned Auto Reply request.</summary>
public sealed record SystemAutoReplyHandleResult(
    long OutboundMessageId,
    string ResponseText);
