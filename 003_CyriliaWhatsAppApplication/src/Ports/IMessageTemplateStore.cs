using Cyrilia.WhatsApp.Application.Templates;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>
/// Persistence port for message templates. Implementations must reject stale row versions and per-account
/// pointer races, and must write byte-exact templates inside one transaction.
/// </summary>
public interface IMessageTemplateStore
{
    /// <summary>
    /// Lists every template.
    /// </summary>
    Task<IReadOnlyList<MessageTemplateListItem>> ReadTemplatesAsync(
        CancellationToken cancellationToken);

    /// <summary>
    /// Reads one template with its details.
    /// </summary>
    Task<MessageTemplateDetails> ReadDetailsAsync(
        long messageTemplateId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Creates a template together with its first content.
    /// </summary>
    Task<TemplateMutationResult> CreateTemplateAsync(
        CreateMessageTemplateCommand command,
        CancellationToken cancellationToken);

    /// <summary>
    /// Adds a new version to an existing template; a stale row version is rejected.
    /// </summary>
    Task<TemplateMutationResult> CreateVersionAsync(
        CreateTemplateVersionCommand command,
        CancellationToken cancellationToken);

    /// <summary>
    /// Points an assignment at a version; a race on the per-account pointer is rejected.
    /// </summary>
    Task<TemplateMutationResult> AssignVersionAsync(
        AssignTemplateVersionCommand command,
        CancellationToken cancellationToken);

    /// <summary>
    /// Moves an assignment to another target under the same race checks.
    /// </summary>
    Task<TemplateMutationResult> SwitchAssignmentAsync(
        SwitchTemplateAssignmentCommand command,
        CancellationToken cancellationToken);
}
