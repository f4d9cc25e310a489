/*
 * Immutable scan settings: a transfer cursor, enabled accounts, document-name filtering, three
 * behaviour flags, and an optional source identity set by initializer.
 */
using System.Collections.Generic;

namespace Cyrilia.WhatsApp.Application.Integration;

public sealed record TransferSourceState(
    long CursorTransferId,
    IReadOnlyList<long> EnabledAccountIds,
    bool ScanAllDocuments,
    IReadOnlyList<string> AllowedDocumentNames,
    bool UseIncomingCurrencyInExchange,
    bool ReferenceExpressRequired,
    bool AllowMissingSyncReference)
{
    public string? SourceIdentity { get; init; }
}
