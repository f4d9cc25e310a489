using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;
using static Cyrilia.WhatsApp.Infrastructure.Exchange.ExchangeCommand;

namespace Cyrilia.WhatsApp.Infrastructure.Exchange.Transfers;

/// <summary>
/// Runs TransferOperationQueryBuilder once per group of at most 1000 accounts and merges the
/// groups in transfer id order. Rows carry the source identity and "SourceCode:flavor".
/// </summary>
public sealed class TransferOperationSourceReader(ISqlConnectionFactory factory, ISqlCommandDialect dialect)
    : ITransferOperationSourceReader
{
    public async Task<IReadOnlyList<TransferOperationCandidate>> ReadBatchAsync(
        TransferOperationReadRequest request,
        CancellationToken cancellationToken)
    {
        using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var identity = SourceIdentity(connection);
        var variant = request.Operation.SourceCode() + ":" + (byte)request.SchemaFlavor;
        var rows = new List<TransferOperationCandidate>();
        foreach (var accounts in TransferSourceBatching.Split(request.EnabledAccountIds))
        {
            var part = request with { EnabledAccountIds = accounts };
            var sql = TransferOperationQueryBuilder.Build(part, dialect);
            var values = new TransferSourceParameters(
                part.BatchSize, part.CursorTransferId, part.ScanFromBusinessDate, accounts,
                part.AllowedDocumentNames, part.DocumentReference, part.Manual);
            using var command = Create(connection, dialect, sql.CommandText, values.Bind(sql.ParameterOrder));
            using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                rows.Add(new TransferOperationCandidate(
                    request.Operation,
                    Int64(reader, "TransferId"),
                    Int64(reader, "AccountId"),
                    Decimal(reader, "Amount"),
                    NullableDecimal(reader, "Balance"),
                    Int64(reader, "CurrencyId"),
                    Text(reader, "CurrencyName"),
                    NullableDateTime(reader, "BusinessDate") ?? default,
                    NullableInt64(reader, "EntryId"),
                    NullableText(reader, "DocumentName"),
                    NullableText(reader, "Notes"),
                    NullableText(reader, "SenderName"),
                    NullableText(reader, "SenderPhone"),
                    NullableText(reader, "ReceiverName"),
                    NullableText(reader, "ReceiverPhone"),
                    NullableInt64(reader, "SourceId"),
                    NullableText(reader, "SourceName"),
                    NullableInt64(reader, "TargetId"),
                    NullableText(reader, "TargetName"),
                    NullableText(reader, "PublicNumber"),
                    NullableInt64(reader, "DisplayNumber"),
                    NullableDateTime(reader, "EnterTime"),
                    NullableInt64(reader, "BranchId"),
                    NullableText(reader, "BranchName"),
                    NullableText(reader, "AccountName"),
                    NullableText(reader, "AccountNumber"),
                    NullableText(reader, "UserName"),
                    Decimal(reader, "Commission"),
                    NullableInt64(reader, "CommissionCurrencyId"),
                    NullableText(reader, "CommissionCurrencyName"),
                    NullableText(reader, "ReferenceExpress"))
                {
                    SourceIdentity = identity,
                    SourceVariant = variant,
                });
            }
        }
        // Manual lookups use one account and their own descending order.
        return request.Manual is not null
            ? rows
            : rows.OrderBy(r => r.TransferId).Take(request.BatchSize).ToList();
    }
}
