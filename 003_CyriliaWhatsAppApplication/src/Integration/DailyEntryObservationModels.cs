/*
 * Defines the scope and cursor state of a daily-entry observation cycle, and a fingerprint for
 * candidate rows. The fingerprint serializes a fixed set of row fields to JSON, encodes it as
 * UTF-8 and hashes the bytes with CryptoCompat.Sha256.
 */
using System;
using System.Text;
using System.Text.Json;
using Cyrilia.WhatsApp.Compatibility;
using Cyrilia.WhatsApp.Domain;

namespace Cyrilia.WhatsApp.Application.Integration;

public sealed record DailyEntryObservationScope(
    string SourceIdentity,
    ExchangeSchemaFlavor SchemaFlavor,
    DailyEntrySourceVariant Variant)
{
    /// <summary>
    /// The enums are written as their numeric byte values, not their names, so an identity "A" with
    /// flavor value 1 and variant value 2 gives "A:1:2".
    /// </summary>
    public string Key => SourceIdentity + ":" + ((byte)SchemaFlavor) + ":" + ((byte)Variant);
}

public sealed record DailyEntryObservationCycle(
    DailyEntryObservationScope Scope,
    DateTime CoverageStart,
    long InitialCeiling,
    long FastCursor,
    long ReviewCursor,
    long ReviewCeiling,
    long Revision);

public static class DailyEntryObservationFingerprint
{
    public static byte[] Create(DailyEntryCandidate row)
    {
        // The anonymous object's member order sets the JSON property order, so reordering, adding
        // or removing a member changes the fingerprint of every row.
        var payload = JsonSerializer.Serialize(new
        {
            row.SourceIdentity,
            row.SchemaFlavor,
            row.SourceVariant,
            row.EntryId,
            row.DetailId,
            row.AccountId,
            row.EntryAccountId,
            row.DetailedAccountId,
            row.Amount,
            row.CurrencyId,
            row.CurrencyName,
            row.Notes,
            row.BusinessDate,
            row.RecordId,
            row.SourceDocumentId,
            row.DocumentName,
            row.DocumentNumber,
            row.AccountName,
            row.AccountNumber,
            row.BranchId,
            row.BranchName,
            row.UserName
        });

        return CryptoCompat.Sha256(Encoding.UTF8.GetBytes(payload));
    }
}
