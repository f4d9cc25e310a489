/*
 * Turns one claimed scheduled execution into outbound drafts. It resolves the job's recipients,
 * drops duplicate recipients, and checks each remaining recipient against the execution's account
 * bindings. It then builds message content once per notification account, with one shared build
 * for targets that have no account, and reuses that content for every later target with the same
 * key.
 */
using System.Globalization;

namespace Cyrilia.WhatsApp.Application.Scheduling;

public sealed class ScheduledTaskCatalogHandler(
    ISchedulerTargetResolver targetResolver,
    IScheduledTaskContentFactory contentFactory) : IScheduledTaskHandler
{
    public async Task<IReadOnlyList<ScheduledOutboundDraft>> ExecuteAsync(
        ClaimedScheduledExecution execution,
        CancellationToken cancellationToken)
    {
        var targets = await targetResolver.ResolveAsync(execution.Job, cancellationToken).ConfigureAwait(false);
        // An empty target list fails the whole execution instead of returning no drafts.
        if (targets.Count == 0)
        {
            throw new InvalidOperationException("Scheduled target resolved to no active recipients.");
        }

        var results = new List<ScheduledOutboundDraft>();
        // Recipients are duplicates when their type and address match, ignoring case, so "Abc" and
        // "abc" of the same type collapse to the first one seen.
        var uniqueTargets = targets.GroupBy(
                static request => ((byte)request.RecipientType) + "|" + request.RecipientAddress,
                StringComparer.OrdinalIgnoreCase)
            .Select(static request => request.First());
        var cache = new Dictionary<string, ScheduledTaskContent>();
        foreach (var target in uniqueTargets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // When bindings exist, a target with an account id needs a stamp for that account that
            // equals its own work stamp, or the run aborts. Targets without an account id skip
            // this check.
            if (execution.AccountBindings is not null
                && target.NotificationAccountId is { } accountId
                && !execution.AccountBindings.Any(stamp => stamp.Binding.AccountId == accountId && stamp == target.WorkStamp))
            {
                throw new Accounts.AccountWorkChangedException("ACCOUNT_BINDING_CHANGED");
            }

            // An account id of 42 gives the key "42". Every target without an account shares
            // "GLOBAL".
            var contentKey = target.NotificationAccountId?.ToString(CultureInfo.InvariantCulture) ?? "GLOBAL";
            if (!cache.TryGetValue(contentKey, out var content))
            {
                content = await contentFactory.BuildAsync(execution, target, cancellationToken).ConfigureAwait(false);
                cache[contentKey] = content;
            }

            // A null result is cached too, so later targets with that key get no draft and no
            // rebuild.
            if (content is not null)
            {
                results.Add(new ScheduledOutboundDraft(
                target.NotificationAccountId,
                target.RecipientType,
                target.RecipientAddress,
                content.MessageText,
                "Scheduler." + execution.Job.Task,
                WorkStamp: target.WorkStamp,
                Attachment: content.Attachment,
                Template: content.Template));
            }
        }

        return results;
    }
}
