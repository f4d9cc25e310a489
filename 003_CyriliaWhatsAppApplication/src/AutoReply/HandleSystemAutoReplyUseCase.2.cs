/*
 * Turns a claimed auto-reply request into a text reply and marks the request complete in the
 * queue. ExecuteAsync picks the text in one of three ways: the request's static text, a menu built
 * from the catalog's active services, or a notification activation through the activation store.
 * Any other action code throws. The text is then stored with a SHA-256 idempotency key derived
 * from the request id. The completion flag and the text are returned together.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.AutoReply;
using System.Text;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed class HandleSystemAutoReplyUseCase
{
    private readonly IAutoReplyCatalogStore catalogStore;
    private readonly IAutoReplyRequestQueueStore queueStore;
    private readonly INotificationActivationStore activationStore;

    public HandleSystemAutoReplyUseCase(
        IAutoReplyCatalogStore catalogStore,
        IAutoReplyRequestQueueStore queueStore,
        INotificationActivationStore activationStore)
    {
        this.catalogStore = catalogStore;
        this.queueStore = queueStore;
        this.activationStore = activationStore;
    }

    public async Task<SystemAutoReplyHandleResult> ExecuteAsync(
        ClaimedAutoReplyRequest request,
        CancellationToken cancellationToken)
    {
        string responseText;
        // Static text is checked before ActionCode, so it wins whatever the action code is. Blank
        // static text throws before anything is stored.
        if (request.HandlerKind == AutoReplyHandlerKind.StaticText)
        {
            if (string.IsNullOrWhiteSpace(request.StaticText))
            {
                throw new InvalidOperationException("Static Auto Reply command has no response text.");
            }

            responseText = request.StaticText;
        }
        else if (request.ActionCode.Equals("System.Menu", StringComparison.Ordinal))
        {
            responseText = await BuildMenuAsync(cancellationToken).ConfigureAwait(false);
        }
        else if (request.ActionCode.Equals("Notification.Activate", StringComparison.Ordinal))
        {
            if (string.IsNullOrWhiteSpace(request.RequesterPhone))
            {
                throw new InvalidOperationException("Activation requester phone is missing.");
            }

            var activated = await activationStore.ActivateAsync(
                request.NotificationAccountId,
                request.RequesterPhone,
                "WhatsappMessages",
                cancellationToken).ConfigureAwait(false);
            // The reply depends only on the boolean that ActivateAsync returns; false selects the
            // second message.
            responseText = activated
                ? "تم تفعيل خدمة الإشعارات بنجاح."
                : "لقد تم تفعيل خدمة الإشعارات مسبقاً.";
        }
        else
        {
            throw new InvalidOperationException(
                $"System Auto Reply handler is not implemented for '{request.ActionCode}'.");
        }

        // The key depends only on the request id. For example, request 42 always hashes
        // "AutoReply|42|Response|1", so a retried completion of the same request carries the same
        // key.
        var idempotencySource =
            $"AutoReply|{request.AutoReplyRequestId}|Response|1";
        var idempotencyKey = CryptoCompat.Sha256(Encoding.UTF8.GetBytes(idempotencySource));
        var completed = await queueStore.CompleteWithTextResponseAsync(
            request,
            responseText,
            idempotencyKey,
            cancellationToken).ConfigureAwait(false);

        return new SystemAutoReplyHandleResult(completed, responseText);
    }

    private async Task<string> BuildMenuAsync(CancellationToken cancellationToken)
    {
        var commands = await catalogStore.ListActiveServicesAsync(cancellationToken).ConfigureAwait(false);
        var builder = new StringBuilder();
        builder.AppendLine("خدمات الرد الآلي المتوفرة:");
        foreach (var command in commands)
        {
            // A command with a LegacyNumber is shown by that number, formatted invariantly (3
            // gives "3"). Otherwise its ActionCode is shown.
            var commandText = command.LegacyNumber?.ToString(System.Globalization.CultureInfo.InvariantCulture)
                ?? command.ActionCode;
            builder.Append("أرسل *").Append(commandText).Append("* لمعرفة ")
                .AppendLine(command.ServiceName);
        }

        // TrimEnd drops the newline left by the last AppendLine. With no active services, only the
        // header line remains.
        return builder.ToString().TrimEnd();
    }
}
