/*
 * Drains one claimed batch of auto-reply requests. HandlerFor maps each request to a handler type,
 * and the matching injected handler runs it; its outcome is counted into AutoReplyBatchResult. The
 * queue store owns the lease. An unroutable request is dead-lettered at once with its lease token.
 * A handler exception goes through the outbound retry calculator and becomes a retry or a dead
 * letter. This loop writes no completion itself; successful requests are only counted.
 */
using Cyrilia.WhatsApp.Application.Messaging;
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain.AutoReply;
using Cyrilia.WhatsApp.Domain.Messaging;
using Cyrilia.WhatsApp.Provider.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cyrilia.WhatsApp.Application.AutoReply;

/// <summary>
/// Claims auto-reply requests and hands each to its handler by action code; the handler queues the
/// reply and completes the request. An unknown action is dead-lettered, a failing handler retried.
/// </summary>
public sealed class ProcessAutoReplyRequestsUseCase
{
    private readonly IAutoReplyRequestQueueStore queueStore;
    /// <summary>
    /// Required, unlike the business handlers, because static-text, menu and activation requests
    /// need no Exchange data.
    /// </summary>
    private readonly HandleSystemAutoReplyUseCase system;
    private readonly HandleAccountBalanceAutoReplyUseCase? balance;
    private readonly HandleBalanceConfirmationAutoReplyUseCase? balanceConfirmation;
    private readonly HandleStatementAutoReplyUseCase? statement;
    private readonly HandleLastActivityAutoReplyUseCase? lastActivity;
    private readonly HandleExchangeRatesAutoReplyUseCase? exchangeRates;
    private readonly HandleNotificationHistoryAutoReplyUseCase? notificationHistory;
    private readonly ILogger logger;

    /// <summary>
    /// The business handlers are null when the Worker has no Exchange database; it then claims with
    /// includeBusinessQueries false, so only system and static-text requests reach this use case.
    /// </summary>
    public ProcessAutoReplyRequestsUseCase(IAutoReplyRequestQueueStore queueStore, HandleSystemAutoReplyUseCase system, HandleAccountBalanceAutoReplyUseCase? balance, HandleBalanceConfirmationAutoReplyUseCase? balanceConfirmation, HandleStatementAutoReplyUseCase? statement, HandleLastActivityAutoReplyUseCase? lastActivity, HandleExchangeRatesAutoReplyUseCase? exchangeRates, HandleNotificationHistoryAutoReplyUseCase? notificationHistory, ILogger<ProcessAutoReplyRequestsUseCase>? logger = null)
    {
        this.queueStore = queueStore; this.system = system; this.balance = balance; this.balanceConfirmation = balanceConfirmation; this.statement = statement;
        this.lastActivity = lastActivity; this.exchangeRates = exchangeRates; this.notificationHistory = notificationHistory;
        // A missing logger becomes the no-op logger, so later log calls need no null checks.
        this.logger = logger ?? NullLogger<ProcessAutoReplyRequestsUseCase>.Instance;
    }

    /// <summary>
    /// The handler type for a request, or null for an action no handler serves.
    /// </summary>
    public static Type? HandlerFor(ClaimedAutoReplyRequest request) =>
        request.HandlerKind == AutoReplyHandlerKind.StaticText ? typeof(HandleSystemAutoReplyUseCase) : request.ActionCode switch
        {
            "System.Menu" or "Notification.Activate" => typeof(HandleSystemAutoReplyUseCase),
            "Account.Balance" => typeof(HandleAccountBalanceAutoReplyUseCase),
            "Account.BalanceConfirmation" => typeof(HandleBalanceConfirmationAutoReplyUseCase),
            "Transfer.LastOutgoing" or "Transfer.LastIncoming" or "Account.LastTransaction" => typeof(HandleLastActivityAutoReplyUseCase),
            "Currency.ExchangeRates" => typeof(HandleExchangeRatesAutoReplyUseCase),
            var code when code.StartsWith("Statement.", StringComparison.Ordinal) => typeof(HandleStatementAutoReplyUseCase),
            var code when code.StartsWith("Notifications.", StringComparison.Ordinal) || code.StartsWith("Report.", StringComparison.Ordinal) => typeof(HandleNotificationHistoryAutoReplyUseCase),
            _ => null
        };

    /// <summary>
    /// includeBusinessQueries is passed to the claim and pairs with the null-forgiving business
    /// handler calls below. businessDate reaches business handlers only. Whenever this returns
    /// normally, Claimed equals Completed plus RetryScheduled plus DeadLetter.
    /// </summary>
    public async Task<AutoReplyBatchResult> ExecuteAsync(string leaseOwner, TimeSpan leaseDuration, int batchSize, bool includeBusinessQueries, BusinessDate businessDate, CancellationToken ct)
    {
        // Leases up to batchSize requests under leaseOwner for leaseDuration; each carries the
        // lease token later handed to FailAsync.
        var claimed = await queueStore.ClaimAsync(leaseOwner, leaseDuration, batchSize, includeBusinessQueries, ct).ConfigureAwait(false);
        int completed = 0, retry = 0, dead = 0;
        foreach (var request in claimed)
        {
            // Checked once per request, so a cancellation leaves the remaining claimed requests
            // unhandled by this loop.
            ct.ThrowIfCancellationRequested();
            var handler = HandlerFor(request);
            // An action without a mapping, e.g. "Account.Unknown" with a non-static handler kind,
            // falls to HandlerFor's default arm and gives null.
            if (handler is null)
            {
                logger.LogWarning("Auto-reply request has an unknown action. AutoReplyRequestId={AutoReplyRequestId} ActionCode={ActionCode}", request.AutoReplyRequestId, request.ActionCode);
                // Dead-lettered straight away without the retry policy, because a retry would find
                // no handler either.
                await queueStore.FailAsync(request.AutoReplyRequestId, request.LeaseToken, AutoReplyRequestState.DeadLetter, DateTime.UtcNow, $"No auto-reply handler for '{request.ActionCode}'.", ct).ConfigureAwait(false);
                dead++;
                continue;
            }
            try
            {
                // The branches test the same seven types HandlerFor can return, so the final else
                // takes the notification-history type, the only one left.
                if (handler == typeof(HandleSystemAutoReplyUseCase)) await system.ExecuteAsync(request, ct).ConfigureAwait(false);
                else if (handler == typeof(HandleAccountBalanceAutoReplyUseCase)) await balance!.ExecuteAsync(request, businessDate, ct).ConfigureAwait(false);
                else if (handler == typeof(HandleBalanceConfirmationAutoReplyUseCase)) await balanceConfirmation!.ExecuteAsync(request, businessDate, ct).ConfigureAwait(false);
                else if (handler == typeof(HandleStatementAutoReplyUseCase)) await statement!.ExecuteAsync(request, businessDate, ct).ConfigureAwait(false);
                else if (handler == typeof(HandleLastActivityAutoReplyUseCase)) await lastActivity!.ExecuteAsync(request, businessDate, ct).ConfigureAwait(false);
                else if (handler == typeof(HandleExchangeRatesAutoReplyUseCase)) await exchangeRates!.ExecuteAsync(request, businessDate, ct).ConfigureAwait(false);
                else await notificationHistory!.ExecuteAsync(request, businessDate, ct).ConfigureAwait(false);
                // Counted only when the handler returned without throwing.
                completed++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Handler failures follow the outbound retry policy, keyed by the request's attempt count.
                var decision = RetryPolicyCalculator.Decide(ProviderResultClass.TransientFailure, request.AttemptCount, DateTime.UtcNow, RetryPolicy.Default);
                // Only an outbound DeadLetter maps to a request DeadLetter; every other decision
                // schedules a retry.
                var deadLetter = decision.NextState == OutboundMessageState.DeadLetter;
                logger.LogWarning(ex, "Auto-reply handler failed. AutoReplyRequestId={AutoReplyRequestId} ActionCode={ActionCode}", request.AutoReplyRequestId, request.ActionCode);
                // With no next time from the decision the retry is due immediately; the exception
                // message is stored as the failure text.
                await queueStore.FailAsync(request.AutoReplyRequestId, request.LeaseToken, deadLetter ? AutoReplyRequestState.DeadLetter : AutoReplyRequestState.RetryScheduled, decision.NextAvailableUtc ?? DateTime.UtcNow, ex.Message, ct).ConfigureAwait(false);
                if (deadLetter) dead++; else retry++;
            }
        }
        // Claimed counts every request returned by the claim, whether or not it reached a handler.
        return new(claimed.Count, completed, retry, dead);
    }
}

public sealed record AutoReplyBatchResult(int Claimed, int Completed, int RetryScheduled, int DeadLetter);
