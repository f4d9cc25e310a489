/*
 * Defines the records that move auto-reply commands and their aliases between storage and
 * management, plus the runtime switches for command handling. Each command and alias item carries
 * its RowVersion bytes alongside the editable fields.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain;
using Cyrilia.WhatsApp.Provider.Abstractions;

namespace Cyrilia.WhatsApp.Application.AutoReply;

public sealed record AutoReplyCommandManagementItem(
    long AutoReplyCommandId,
    string ActionCode,
    int? LegacyNumber,
    string ServiceName,
    byte HandlerKind,
    string? TextReply,
    bool IsActive,
    DateTime UpdatedUtc,
    byte[] RowVersion,
    IReadOnlyList<AutoReplyAliasManagementItem> Aliases)
{
    public bool ProcessingNoticeEnabled { get; init; }
    /// <summary>
    /// This Arabic acknowledgement is the default whenever an initializer does not set the notice
    /// text, independent of ProcessingNoticeEnabled.
    /// </summary>
    public string ProcessingNoticeText { get; init; } =
        "تم استلام طلبك، جارٍ تجهيزه وسنرسل النتيجة عند اكتمال المعالجة.";
}

public sealed record AutoReplyAliasManagementItem(
    long AutoReplyAliasId,
    string AliasText,
    string NormalizedAlias,
    bool IsActive,
    byte[] RowVersion);

public sealed record AutoReplyRuntimeSettings(
    bool Enabled,
    bool AllowUnknownNumbers,
    bool UnknownCommandReturnsMenu,
    int StatementMaxDays);
