/*
 * Turns one claimed incoming message into an auto-reply request, or marks it ignored in the queue.
 * The text is parsed first, so a message without a command token is ignored before any account
 * lookup. The account resolver then decides whether the sender or group may use auto-reply. The
 * catalog maps the token to a command. Creating the request and completing the incoming message go
 * through one queue-store call, with the lease token carried along.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.AutoReply;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed class ProcessIncomingMessageUseCase
{
    private readonly IAutoReplyCatalogStore _catalogStore;
    private readonly IAutoReplyAccountResolver _accountResolver;
    private readonly IIncomingMessageQueueStore _queueStore;
    public ProcessIncomingMessageUseCase(IAutoReplyCatalogStore catalogStore, IAutoReplyAccountResolver accountResolver, IIncomingMessageQueueStore queueStore) { _catalogStore = catalogStore; _accountResolver = accountResolver; _queueStore = queueStore; }
    public async Task<ProcessIncomingResult> ExecuteAsync(ClaimedIncomingMessage incoming, CancellationToken cancellationToken)
    {
        Guard.NotNull(incoming, nameof(incoming));
        var parsed = AutoReplyCommandParser.Parse(incoming.MessageText);
        // The queue store records a fixed reason here, while the result carries a shorter one.
        if (string.IsNullOrWhiteSpace(parsed.CommandToken)) { await _queueStore.IgnoreAsync(incoming.IncomingMessageId, incoming.LeaseToken, "Incoming message has no command token.", cancellationToken).ConfigureAwait(false); return ProcessIncomingResult.Ignored("Empty command token."); }
        var accountResolution = await _accountResolver.ResolveAsync(incoming, cancellationToken).ConfigureAwait(false);
        // When the resolver gives no reason, the queue gets fallback text, but the returned result
        // keeps a null IgnoreReason.
        if (!accountResolution.Allowed) { await _queueStore.IgnoreAsync(incoming.IncomingMessageId, incoming.LeaseToken, accountResolution.IgnoreReason ?? "Auto Reply is not allowed for this sender/group.", cancellationToken).ConfigureAwait(false); return ProcessIncomingResult.Ignored(accountResolution.IgnoreReason); }
        // An unknown token does not cause the message to be ignored: a null lookup falls back to
        // the system menu command, so a request is still created.
        var command = await _catalogStore.ResolveAsync(parsed.CommandToken, cancellationToken).ConfigureAwait(false) ?? await _catalogStore.GetSystemMenuAsync(cancellationToken).ConfigureAwait(false);
        var draft = new AutoReplyRequestDraft(incoming.IncomingMessageId, command.AutoReplyCommandId, accountResolution.SingleAccountId, accountResolution.CandidateNotificationAccountIds, parsed.CommandToken, parsed.RawArgumentsText);
        // The returned id identifies the new auto-reply request and goes into the result.
        var id = await _queueStore.CreateRequestAndCompleteAsync(incoming, draft, cancellationToken).ConfigureAwait(false);
        return new ProcessIncomingResult(true, false, id, command.ActionCode, accountResolution.CandidateNotificationAccountIds);
    }
}
/// <summary>
/// Ignored results carry no request id and no action code, and they have an empty account list
/// rather than null.
/// </summary>
public sealed record ProcessIncomingResult(bool RequestCreated, bool WasIgnored, long? AutoReplyRequestId, string? ActionCode, IReadOnlyList<long> CandidateAccountIds, string? IgnoreReason = null) { public static ProcessIncomingResult Ignored(string? reason) => new(false, true, null, null, Array.Empty<long>(), reason); }
