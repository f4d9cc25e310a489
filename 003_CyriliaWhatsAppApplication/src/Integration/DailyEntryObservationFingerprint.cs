/*
 * Turns a daily entry candidate into a fingerprint byte array by serializing a fixed set of its
 * fields to JSON, encoding that as UTF-8 and passing the bytes to CryptoCompat.Sha256.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cyrilia.WhatsApp.Compatibility;

namespace Cyrilia.WhatsApp.Application.Integration;

public static class DailyEntryObservationFingerprint
{
    public static byte[] Create(DailyEntryCandidate row)
    {
        // The listed names and their order shape the JSON, so editing this list changes every
        // fingerprint, and fields left out cannot tell rows apart.
        return CryptoCompat.Sha256(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            row.SourceIdentity, row.SchemaFlavor, row.SourceVariant, row.EntryId, row.DetailId,
            row.AccountId, row.EntryAccountId, row.DetailedAccountId, row.Amount, row.CurrencyId, row.CurrencyName,
            row.Notes, row.BusinessDate, row.RecordId, row.SourceDocumentId, row.DocumentName, row.DocumentNumber,
            row.AccountName, row.AccountNumber, row.BranchId, row.BranchName, row.UserName
        })));
    }
}
