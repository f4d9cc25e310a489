namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>
/// Workspace data is intentionally missing safe when a link has no active/current rules. Saving
/// creates the first draft and allows one 30 day grace boundary per profile transition.
/// </summary>
public interface IDailyEntryRulesWorkspace
{
    /// <summary>Lists effective links by source identity/account for the read-only Source/Identifier picker;
    /// no-link groups are not offered and current lifecycle eligibility is rechecked at preview/save settlement.</summary>
    Task<IReadOnlyList<DailyEntryRulesContext>> ReadGroupLinksAsync(
        long groupId,
        CancellationToken ct);

    /// <summary>
    /// Reads the rules workspace for one link; a link with no active or current rules is returned
    /// without data rather than failing.
    /// </summary>
    Task<DailyEntryRulesWorkspace> ReadAsync(
        DailyEntryRulesContext context,
        CancellationToken ct);

    /// <summary>
    /// Previews how the current rules treat one event without changing the queue item.
    /// </summary>
    Task<DailyEntryPreview> PreviewAsync(
        DailyEntryRulesContext context,
        long eventId,
        CancellationToken ct);

    /// <summary>Resumes a pending/blocked queue item from its bounded preview batch after rules change.</summary>
    Task<bool> ReevaluateAsync(
        DailyEntryRulesContext context,
        long eventId,
        CancellationToken ct);
}
