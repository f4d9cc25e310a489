/*
 * Daily-entry source position, the enabled accounts, and which documents to scan.
 */
namespace Cyrilia.WhatsApp.Application.Integration;

public sealed record DailyEntriesSourceState(
    DailyEntryCursor Cursor,
    IReadOnlyList<long> EnabledAccountIds,
    bool ScanAllDocuments,
    IReadOnlyList<long> AllowedDocumentIds,
    IReadOnlyList<string> AllowedDocumentNames);
