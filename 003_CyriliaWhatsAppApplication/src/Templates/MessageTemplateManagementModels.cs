/*
 * Records that carry template list rows, with their latest-version details and row version bytes,
 * and single template version rows, with their text.
 */
namespace Cyrilia.WhatsApp.Application.Templates;

using System;

public sealed record MessageTemplateListItem(
    long MessageTemplateId,
    string TemplateCode,
    string DisplayName,
    bool IsActive,
    int LatestVersionNo,
    long LatestVersionId,
    DateTime CreatedUtc,
    DateTime UpdatedUtc,
    byte[] RowVersion);

public sealed record MessageTemplateVersionItem(
    long MessageTemplateVersionId,
    long MessageTemplateId,
    int VersionNo,
    string TemplateText,
    DateTime CreatedUtc);
