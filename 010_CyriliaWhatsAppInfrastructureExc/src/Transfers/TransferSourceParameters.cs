using System.Data;
using System.Globalization;
using Cyrilia.WhatsApp.Application.Integration;

namespace Cyrilia.WhatsApp.Infrastructure.Exchange.Transfers;

/// <summary>
/// Gives the value for each logical name the transfer builders and TransferReferenceQuery emit.
/// </summary>
internal sealed record TransferSourceParameters(
    int BatchSize,
    long CursorTransferId,
    DateTime ScanFromBusinessDate,
    IReadOnlyList<long> Accounts,
    IReadOnlyList<string> DocumentNames,
    string? Reference,
    ManualTransferQuery? Manual,
    int SyncReferenceYear = 0,
    long? ReviewCeiling = null)
{
    internal List<(string Name, DbType Type, object? Value)> Bind(IReadOnlyList<string> order) =>
        order.Select(name =>
        {
            var (type, value) = Value(name);
            return (name, type, value);
        }).ToList();

    private (DbType Type, object? Value) Value(string name) => name switch
    {
        "BatchSize" => (DbType.Int32, BatchSize),
        "CursorTransferId" => (DbType.Int64, CursorTransferId),
        "ScanFromBusinessDate" => (DbType.DateTime, ScanFromBusinessDate),
        "SyncReferenceYear" => (DbType.Int32, SyncReferenceYear),
        "ReviewCeiling" => (DbType.Int64, ReviewCeiling),
        "ReferencePublic" or "ReferenceDocument" or "ReferenceExpress" => (DbType.String, Reference),
        "ExactTransferId" => (DbType.Int64, Manual!.ExactTransferId),
        "BeforeDate" or "BeforeDateEqual" => (DbType.DateTime, Manual!.BeforeBusinessDate),
        "BeforeTransferId" => (DbType.Int64, Manual!.BeforeTransferId),
        _ when name.StartsWith("AccountId", StringComparison.Ordinal) => (DbType.Int64, Accounts[Index(name, "AccountId")]),
        _ when name.StartsWith("DocumentName", StringComparison.Ordinal) => (DbType.String, DocumentNames[Index(name, "DocumentName")]),
        _ => throw new InvalidOperationException("Unknown transfer source parameter " + name + "."),
    };

    private static int Index(string name, string prefix) =>
        int.Parse(name.AsSpan(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture);
}
