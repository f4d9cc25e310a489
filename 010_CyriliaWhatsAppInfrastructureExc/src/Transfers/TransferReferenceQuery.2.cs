/*
 * Turns a batch transfer source query into a lookup for one account, by reference text or by a
 * manual selection. The SELECT TOP header and final ORDER BY are cut off, the rest becomes a
 * subquery named matched, and filters and a new order are applied outside it. Parameter names are
 * copied and extended in the order their markers are emitted.
 */
using Cyrilia.WhatsApp.Application.Ports;
using Cyrilia.WhatsApp.Application.Integration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyrilia.WhatsApp.Infrastructure.Exchange.Transfers;

internal static class TransferReferenceQuery
{
    internal static (string Sql, IReadOnlyList<string> Parameters) Apply(
        string sql, IReadOnlyList<string> parameters, string? reference, IReadOnlyList<long> accounts,
        ISqlCommandDialect dialect, ManualTransferQuery? manual = null)
    {
        // With neither a reference nor a manual selection, the query and parameters pass through
        // unchanged.
        if (reference is null && manual is null) return (sql, parameters);
        if (accounts.Count != 1 || (reference is not null && (string.IsNullOrWhiteSpace(reference) || reference.Length > 128)))
            throw new ArgumentException("Manual lookup requires one account and a bounded reference.");
        // The cursor needs both date and id; an exact id excludes both the cursor and a reference.
        if (manual is not null && ((manual.BeforeBusinessDate is null) != (manual.BeforeTransferId is null)
            || manual.BeforeTransferId is <= 0
            || manual.ExactTransferId is <= 0
            || manual.ExactTransferId is not null && (manual.BeforeTransferId is not null || reference is not null)))
            throw new ArgumentException("Invalid manual operation selection or cursor.");
        var header = $"SELECT TOP ({dialect.Marker("BatchSize", 0)})";
        var split = sql.LastIndexOf("ORDER BY ", StringComparison.Ordinal);
        // The batch-size marker must sit at parameter index 0 so the rebuilt header matches it.
        if (!sql.StartsWith(header, StringComparison.Ordinal) || split < header.Length || parameters[0] != "BatchSize")
            throw new InvalidOperationException("Unexpected transfer source query shape.");
        var body = "SELECT" + sql[header.Length..split];
        var names = parameters.ToList();
        var predicates = new List<string>();
        if (reference is not null) predicates.Add($$"""(matched.PublicNumber = {{Add("ReferencePublic")}} OR CONVERT(nvarchar(64), matched.DisplayNumber) = {{Add("ReferenceDocument")}} OR matched.ReferenceExpress = {{Add("ReferenceExpress")}})""");
        if (manual?.ExactTransferId is not null) predicates.Add($"matched.TransferId = {Add("ExactTransferId")}");
        // Keyset paging: rows from an earlier date, or from the same date with a lower id.
        if (manual?.BeforeBusinessDate is not null) predicates.Add($"(matched.BusinessDate < {Add("BeforeDate")} OR (matched.BusinessDate = {Add("BeforeDateEqual")} AND matched.TransferId < {Add("BeforeTransferId")}))");
        var where = predicates.Count == 0 ? "" : " WHERE " + string.Join(" AND ", predicates);
        // The manual order must stay descending to agree with the cursor predicate.
        var order = manual is null ? "matched.TransferId ASC" : "matched.BusinessDate DESC, matched.TransferId DESC";
        return ($"{header} matched.* FROM ({body}) matched{where} ORDER BY {order};", names);
        // Each marker's index equals its name's position; with ["BatchSize"], ReferencePublic gets
        // index 1.
        string Add(string name) { var marker = dialect.Marker(name, names.Count); names.Add(name); return marker; }
    }
}
