/*
 * Declares the result of a source readiness check and the parameters for one batched read of daily
 * entries: cursor, business-date floor, account and document filters, batch size and observation
 * options.
 */
using System;
using System.Collections.Generic;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain;

namespace Cyrilia.WhatsApp.Application.Integration;

public sealed record DailyEntrySourceCheck(bool Ready, bool Retry, string? Reason)
{
    /// <summary>
    /// One shared instance that means ready, no retry and no reason.
    /// </summary>
    public static DailyEntrySourceCheck Valid { get; } = new(true, false, null);
}

/// <summary>
/// Unless the caller sets them, the trailing options leave observation mode and exact detail lookup
/// off and set no observation ceiling.
/// </summary>
public sealed record DailyEntryReadRequest(
    ExchangeSchemaFlavor SchemaFlavor,
    DailyEntrySourceVariant SourceVariant,
    DailyEntryCursor Cursor,
    DateTime ScanFromBusinessDate,
    IReadOnlyList<long>? EnabledAccountIds,
    bool ScanAllDocuments,
    IReadOnlyList<long> AllowedDocumentIds,
    IReadOnlyList<string> AllowedDocumentNames,
    int BatchSize,
    IReadOnlyDictionary<long, long>? ActivationDetailCutoffs = null,
    bool ObservationMode = false,
    long ObservationCeiling = long.MaxValue,
    bool ExactDetailLookup = false);
