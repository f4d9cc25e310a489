/*
 * Turns one claimed incoming message into an auto-reply request, or marks it ignored in the queue.
 * ExecuteAsync parses the text into a command token. It then asks the account resolver whether the
 * sender or group may use auto reply, and looks the token up in the catalog, falling back to the
 * system menu when no command matches. The request draft goes to the queue store, which creates
 * the request and completes the incoming message in one call. Each queue call passes the message
 * id with the lease token from the claim, so the message must already be claimed.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.AutoReply;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed class ProcessIncomingMessageUseCase
{
    private readonly IAutoReplyCatalogStore catalogStore;
    private readonly IAutoReplyAccountResolver accountResolver;
    private readonly IIncomingMessageQueueStore queueStore;

    public ProcessIncomingMessageUseCase(
        IAutoReplyCatalogStore catalogStore,
        IAutoReplyAccountResolver accountResolver,
        IIncomingMessageQueueStore queueStore)
    {
        this.catalogStore = catalogStore;
        this.accountResolver = accountResolver;
        this.queueStore = queueStore;
    }

    public async Task<ProcessIncomingResult> ExecuteAsync(ClaimedIncomingMessage incoming, CancellationToken cancellationToken)
    {
        Guard.NotNull(incoming, nameof(incoming));
        ParsedAutoReplyCommand parsed = AutoReplyCommandParser.Parse(incoming.MessageText);
        // A blank token is ignored before any resolver or catalog call is made.
        if (string.IsNullOrWhiteSpace(parsed.CommandToken))
        {
            await queueStore.IgnoreAsync(incoming.IncomingMessageId, incoming.LeaseToken, "Incoming message has no command token.", cancellationToken).ConfigureAwait(false);
            return ProcessIncomingResult.Ignored("Empty command token.");
        }

        AutoReplyAccountResolution accountResolution = await accountResolver.ResolveAsync(incoming, cancellationToken).ConfigureAwait(false);
        if (!accountResolution.Allowed)
        {
            // The queue records the fallback text when the resolver gives no reason, but the
            // returned result carries the reason as is, possibly null.
            await queueStore.IgnoreAsync(incoming.IncomingMessageId, incoming.LeaseToken, accountResolution.IgnoreReason ?? "Auto Reply is not allowed for this sender/group.", cancellationToken).ConfigureAwait(false);
            return ProcessIncomingResult.Ignored(accountResolution.IgnoreReason);
        }

        // An unrecognised token still produces a request, tied to the system menu command.
        AutoReplyCommandDefinition? command = await catalogStore.ResolveAsync(parsed.CommandToken, cancellationToken).ConfigureAwait(false)
                                           ?? await catalogStore.GetSystemMenuAsync(cancellationToken).ConfigureAwait(false);

        AutoReplyRequestDraft request = new(
            incoming.IncomingMessageId,
            command.AutoReplyCommandId,
            accountResolution.SingleAccountId,
            accountResolution.CandidateNotificationAccountIds,
            parsed.CommandToken,
            parsed.RawArgumentsText);

        long requestId = await queueStore.CreateRequestAndCompleteAsync(incoming, request, cancellationToken).ConfigureAwait(false);

        return new ProcessIncomingResult(
            RequestCreated: true,
            Ignored: false,
            RequestId: requestId,
            ActionCode: command.ActionCode,
            PendingNotificationAccountIds: accountResolution.CandidateNotificationAccountIds,
            IgnoredReason: null);
    }
}
