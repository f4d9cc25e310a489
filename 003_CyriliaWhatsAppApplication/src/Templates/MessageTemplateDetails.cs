/*
 * Immutable records that carry template data through the application layer: a details view
 * bundling a template with its versions and assignments, and commands to create a template, add a
 * text version and assign a version to an operation code.
 */
namespace Cyrilia.WhatsApp.Application.Templates;

public sealed record MessageTemplateDetails(
    MessageTemplateListItem Template,
    IReadOnlyList<MessageTemplateVersionItem> Versions,
    IReadOnlyList<TemplateAssignmentItem> Assignments);

public sealed record CreateMessageTemplateCommand(
    string TemplateCode,
    string DisplayName,
    string InitialText);

public sealed record CreateTemplateVersionCommand(long MessageTemplateId, string TemplateText);

public sealed record AssignTemplateVersionCommand(
    long MessageTemplateVersionId,
    string OperationCode,
    long? NotificationAccountId,
    long? WhatsAppGroupId,
    int Priority);

/// <summary>
/// Record equality compares RowVersion by array reference, so two items holding identical bytes in
/// separate arrays are not equal.
/// </summary>
public sealed record TemplateAssignmentItem(
    long TemplateAssignmentId,
    string OperationCode,
    long? NotificationAccountId,
    string? AccountName,
    long? WhatsAppGroupId,
    string? GroupName,
    long MessageTemplateVersionId,
    int VersionNo,
    int Priority,
    bool IsEnabled,
    DateTime CreatedUtc,
    DateTime UpdatedUtc,
    byte[] RowVersion);
