using System.Data;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;
using static Cyrilia.WhatsApp.Infrastructure.Exchange.ExchangeCommand;

namespace Cyrilia.WhatsApp.Infrastructure.Exchange.DailyEntries;

/// <summary>
/// Runs the DailyEntriesQueryBuilder page and maps its rows. Values are bound in the builder's
/// marker order: batch, scan date, cursors, accounts, documents, activation pairs, ceiling. As the
/// observation source its boundary is the highest journal detail id of the source.
/// </summary>
public sealed class DailyEntriesSourceReader(ISqlConnectionFactory factory, ISqlCommandDialect dialect)
    : IDailyEntryObservationSource
{
    public async Task<DailyEntrySourceBoundary> ReadBoundaryAsync(CancellationToken ct)
    {
        var ceiling = await new DailyEntryActivationSource(factory).ReadLatestDetailIdAsync(ct).ConfigureAwait(false);
        using var connection = await factory.OpenAsync(ct).ConfigureAwait(false);
        return new(SourceIdentity(connection), ceiling);
    }

    public async Task<IReadOnlyList<DailyEntryCandidate>> ReadBatchAsync(
        DailyEntryReadRequest request,
        CancellationToken cancellationToken)
    {
        var sql = DailyEntriesQueryBuilder.Build(request, dialect);
        var accounts = request.EnabledAccountIds ?? [];
        var parameters = new List<(string, DbType, object?)>
        {
            ("BatchSize", DbType.Int32, request.BatchSize),
            ("ScanFromBusinessDate", DbType.DateTime, request.ScanFromBusinessDate),
            ("CursorEntryIdGreater", DbType.Int64, request.Cursor.EntryId),
            ("CursorEntryIdEqual", DbType.Int64, request.Cursor.EntryId),
            ("CursorDetailId", DbType.Int64, request.Cursor.DetailId),
        };
        for (var i = 0; i < sql.AccountLogicalNames.Count; i++)
            parameters.Add((sql.AccountLogicalNames[i], DbType.Int64, accounts[i]));
        // Companies filters documents by id, Exchange by name.
        for (var i = 0; i < sql.DocumentLogicalNames.Count; i++)
            parameters.Add(request.SchemaFlavor == ExchangeSchemaFlavor.Companies
                ? (sql.DocumentLogicalNames[i], DbType.Int64, request.AllowedDocumentIds[i])
                : (sql.DocumentLogicalNames[i], DbType.String, request.AllowedDocumentNames[i]));
        if (request.ActivationDetailCutoffs is not null)
        {
            for (var i = 0; i < accounts.Count; i++)
            {
                parameters.Add(("ActivationAccount" + i, DbType.Int64, accounts[i]));
                parameters.Add(("ActivationStart" + i, DbType.Int64, request.ActivationDetailCutoffs[accounts[i]]));
            }
        }
        if (request.ObservationMode)
            parameters.Add(("ObservationCeiling", DbType.Int64, request.ObservationCeiling));

        using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var identity = SourceIdentity(connection);
        using var command = Create(connection, dialect, sql.CommandText, parameters);
        using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var rows = new List<DailyEntryCandidate>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            rows.Add(new DailyEntryCandidate(
                request.SourceVariant,
                Int64(reader, "EntryId"),
                Int64(reader, "DetailId"),
                Int64(reader, "AccountId"),
                Int64(reader, "EntryAccountId"),
                NullableInt64(reader, "DetailedAccountId"),
                Decimal(reader, "Amount"),
                Decimal(reader, "Balance"),
                Int64(reader, "CurrencyId"),
                Text(reader, "Notes"),
                NullableDateTime(reader, "BusinessDate") ?? default,
                Int64(reader, "RecordId"),
                NullableInt64(reader, "SourceDocumentId"),
                Text(reader, "DocumentName"),
                Int64(reader, "DocumentNumber"),
                NullableDateTime(reader, "EnterTime"),
                NullableInt64(reader, "BranchId"),
                Text(reader, "CurrencyName"),
                Text(reader, "AccountName"),
                Text(reader, "AccountNumber"),
                Text(reader, "BranchName"),
                Text(reader, "UserName"),
                identity,
                Convert.ToBoolean(reader["IsPosted"]),
                request.SchemaFlavor));
        }
        return rows;
    }
}
