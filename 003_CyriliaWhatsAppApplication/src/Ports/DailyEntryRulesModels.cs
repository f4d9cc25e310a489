/*
 * Records for the daily entry rules port: an account or group context, the operations offered with
 * their optional source document, the workspace that lists them, and a preview that may allow
 * re-evaluation.
 */
using Cyrilia.WhatsApp.Application.Messaging;

namespace Cyrilia.WhatsApp.Application.Ports;

/// <summary>
/// A null GroupLinkId means the account-wide rules.
/// </summary>
public sealed record DailyEntryRulesContext(long AccountId, long? GroupLinkId, string DisplayName);

public sealed record DailyEntryOperationChoice(long EventId, DailyEntrySourceDocumentKey? Document, string? DocumentName);

public sealed record DailyEntryRulesWorkspace(
    IReadOnlyList<DailyEntryOperationChoice> Operations,
    string? Coverage,
    DateTime? LastReviewUtc);

public sealed record DailyEntryPreview(string Content, bool CanReevaluate);
