/*
 * Wraps a batch transfer source query as a derived table named matched so that a reference or
 * manual cursor can filter it. The query must open with SELECT TOP on the BatchSize marker and
 * contain an ORDER BY. The TOP prolog and the final ORDER BY are stripped from the inner select
 * and applied again to the outer one. Each new marker is added to a copy of the parameter list at
 * its own index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;
namespace Cyrilia.WhatsApp.Infrastructure.Exchange.Transfers;

internal static class TransferReferenceQuery
{
    internal static (string Sql, IReadOnlyList<string> Parameters) Apply(
        string sql,
        IReadOnlyList<string> parameters,
        string? reference,
        IReadOnlyList<long> accounts,
        ISqlCommandDialect dialect,
        ManualTransferQuery? manual = null)
    {
        // With neither a reference nor a manual query, the input passes through unchanged, even
        // with several accounts.
        if (reference == null && manual == null)
        {
            return (sql, parameters);
        }

        // Any filter needs exactly one account, and a reference must be non-blank and at most 128
        // characters.
        if (accounts.Count != 1
            || reference != null && (string.IsNullOrWhiteSpace(reference) || reference.Length > 128))
        {
            throw new ArgumentException("Manual lookup requires one account and a bounded reference.");
        }

        // Before date and before id form one cursor and must come together. Ids must be positive,
        // and an exact id excludes both the cursor and a reference.
        if (manual is not null
            && manual.BeforeBusinessDate.HasValue != manual.BeforeTransferId.HasValue
            || manual is not null
            && manual.BeforeTransferId is not null and <= 0
            || manual is not null
            && manual.ExactTransferId is not null and <= 0
            || manual is not null
            && manual.ExactTransferId.HasValue
            && (manual.BeforeTransferId.HasValue || reference != null))
        {
            throw new ArgumentException("Invalid manual operation selection or cursor.");
        }

        var topProlog = "SELECT TOP (" + dialect.Marker("BatchSize") + ")";
        // LastIndexOf finds the final ORDER BY, so any earlier one stays inside the inner select.
        var selectEnd = sql.LastIndexOf("ORDER BY ", StringComparison.Ordinal);
        if (!sql.StartsWith(topProlog, StringComparison.Ordinal)
            || selectEnd < topProlog.Length
            || parameters[0] != "BatchSize")
        {
            throw new InvalidOperationException("Unexpected transfer source query shape.");
        }

        var innerSelect = "SELECT" + sql.Substring(topProlog.Length, selectEnd - topProlog.Length);
        var lookupParameters = parameters.ToList();
        var predicates = new List<string>();
        string add(string name)
        {
            // The marker position equals the count before Add; for example, with parameters
            // [BatchSize], ReferencePublic gets index 1.
            var marker = dialect.Marker(name, lookupParameters.Count);
            lookupParameters.Add(name);
            return marker;
        }

        if (reference != null)
        {
            predicates.Add(
                "(matched.PublicNumber = "
                + add("ReferencePublic")
                + " OR CONVERT(nvarchar(64), matched.DisplayNumber) = "
                + add("ReferenceDocument")
                + " OR matched.ReferenceExpress = "
                + add("ReferenceExpress")
                + ")");
        }
        if (manual?.ExactTransferId is not null)
        {
            predicates.Add(
                "matched.TransferId = " + add("ExactTransferId"));
        }
        if (manual?.BeforeBusinessDate != null)
        {
            // Keyset paging that matches the descending order; the date is bound twice under two
            // names, so each marker gets its own slot.
            predicates.Add(
                "(matched.BusinessDate < " + add("BeforeDate")
                + " OR (matched.BusinessDate = " + add("BeforeDateEqual")
                + " AND matched.TransferId < " + add("BeforeTransferId") + "))");
        }

        var where = predicates.Count == 0 ? "" : " WHERE " + string.Join(" AND ", predicates);
        var order = manual == null
            ? "matched.TransferId ASC"
            : "matched.BusinessDate DESC, matched.TransferId DESC";
        return (
            topProlog
            + " matched.* FROM ("
            + innerSelect
            + ") matched"
            + where
            + " ORDER BY "
            + order
            + ";",
            lookupParameters);
    }
}
