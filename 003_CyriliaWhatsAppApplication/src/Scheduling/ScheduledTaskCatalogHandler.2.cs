/*
 * Turns a claimed scheduled execution into outbound drafts by resolving the job's recipients,
 * dropping duplicate recipients, building content once per notification account and emitting one
 * draft per remaining recipient.
 */
using System.Globalization;

namespace Cyrilia.WhatsApp.Application.Scheduling;

public sealed class ScheduledTaskCatalogHandler : IScheduledTaskHandler
{
    private readonly ISchedulerTargetResolver _targetResolver;
    private readonly IScheduledTaskContentFactory _contentFactory;

    public ScheduledTaskCatalogHandler(ISchedulerTargetResolver targetResolver, IScheduledTaskContentFactory contentFactory)
    {
        _targetResolver = targetResolver;
        _contentFactory = contentFactory;
    }

    public async Task<IReadOnlyList<ScheduledOutboundDraft>> ExecuteAsync(ClaimedScheduledExecution execution, CancellationToken cancellationToken)
    {
        var targets = await _targetResolver.ResolveAsync(execution.Job, cancellationToken).ConfigureAwait(false);
        // An empty recipient list fails the execution with an exception instead of returning no
        // drafts.
        if (targets.Count == 0)
        {
            throw new InvalidOperationException("Scheduled target resolved to no active recipients.");
        }

        var results = new List<ScheduledOutboundDraft>();
        var cache = new Dictionary<string, ScheduledTaskContent>();
        // Recipients are keyed on type plus address, ignoring case, and the first one wins, so
        // "Email|A@x" and "email|a@X" yield one draft.
        foreach (var target in targets
            .GroupBy(x => x.RecipientType + "|" + x.RecipientAddress, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First()))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Targets without an account share the "GLOBAL" key, and each key's content is built
            // from the first target that has it.
            var contentKey = target.NotificationAccountId?.ToString(CultureInfo.InvariantCulture) ?? "GLOBAL";
            if (!cache.TryGetValue(contentKey, out var content))
            {
                content = await _contentFactory.BuildAsync(execution, target, cancellationToken).ConfigureAwait(false);
                cache[contentKey] = content;
            }

            // A null result is cached too, so later targets with that key are skipped without
            // calling the factory again.
            if (content is null)
            {
                continue;
            }

            results.Add(new ScheduledOutboundDraft(
                target.NotificationAccountId,
                target.RecipientType,
                target.RecipientAddress,
                content.MessageText,
                "Scheduler." + execution.Job.Task,
                Attachment: content.Attachment,
                Template: content.Template));
        }

        return results;
    }
}
