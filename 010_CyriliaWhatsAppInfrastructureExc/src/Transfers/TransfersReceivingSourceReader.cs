using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;
using static Cyrilia.WhatsApp.Infrastructure.Exchange.ExchangeCommand;

namespace Cyrilia.WhatsApp.Infrastructure.Exchange.Transfers;

/// <summary>
/// Runs TransfersReceivingQueryBuilder once per group of at most 1000 accounts and merges the
/// groups in transfer id order. Rows carry the source identity and "TransfersReceiving:flavor".
/// </summary>
public sealed class TransfersReceivingSourceReader(ISqlConnectionFactory factory, ISqlCommandDialect dialect)
    : ITransfersReceivingSourceReader
{
    public async Task<IReadOnlyList<TransferReceivingCandidate>> ReadBatchAsync(
        TransferReceivingReadRequest request,
        CancellationToken cancellationToken)
    {
        using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var identity = SourceIdentity(connection);
        var variant = "TransfersReceiving:" + (byte)request.SchemaFlavor;
        var rows = new List<TransferReceivingCandidate>();
        foreach (var accounts in TransferSourceBatching.Split(request.EnabledAccountIds))
        {
            var part = request with { EnabledAccountIds = accounts };
            var sql = TransfersReceivingQueryBuilder.Build(part, dialect);
            var values = new TransferSourceParameters(
                part.BatchSize, part.CursorTransferId, part.ScanFromBusinessDate, accounts, [],
                part.DocumentReference, part.Manual, part.SyncReferenceYear, part.ReviewCeiling);
            using var command = Create(connection, dialect, sql.CommandText, values.Bind(sql.ParameterOrder));
            using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                rows.Add(new TransferReceivingCandidate(
                    Int64(reader, "TransferId"),
                    Int64(reader, "AccountId"),
                    Decimal(reader, "Amount"),
                    NullableDecimal(reader, "Balance"),
                    Int64(reader, "CurrencyId"),
                    NullableText(reader, "CurrencyName"),
                    NullableText(reader, "SenderName"),
                    NullableText(reader, "SenderPhone"),
                    NullableText(reader, "ReceiverName"),
                    NullableText(reader, "ReceiverPhone"),
                    NullableDateTime(reader, "BusinessDate") ?? default,
                    NullableText(reader, "Notes"),
                    NullableInt64(reader, "EntryId"),
                    NullableInt64(reader, "TargetId"),
                    NullableText(reader, "TargetName"),
                    NullableText(reader, "UserName"),
                    NullableText(reader, "PublicNumber"),
                    Decimal(reader, "Commission"),
                    Int64(reader, "CommissionCurrencyId"),
                    NullableText(reader, "CommissionCurrencyName"),
                    NullableInt64(reader, "BillNumber"),
                    NullableInt64(reader, "TransferNumber"),
                    NullableInt64(reader, "DisplayNumber"),
                    NullableDateTime(reader, "EnterTime"),
                    NullableInt64(reader, "BranchId"),
                    NullableText(reader, "BranchName"),
                    NullableText(reader, "AccountName"),
                    NullableText(reader, "AccountNumber"),
                    NullableText(reader, "ReferenceExpress"),
                    NullableInt64(reader, "TargetAccountId"),
                    NullableText(reader, "DocumentName"))
                {
                    SourceIdentity = identity,
                    SourceVariant = variant,
                    SourceId = NullableInt64(reader, "SourceId"),
                    SourceName = NullableText(reader, "SourceName"),
                });
            }
        }
        // Manual lookups use one account and their own descending order.
        return request.Manual is not null
            ? rows
            : rows.OrderBy(r => r.TransferId).Take(request.BatchSize).ToList();
    }
}
