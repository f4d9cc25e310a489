/*
 * Reads the current highest row ID from the source table for one account operation. Before
 * reading, it checks that the open connection points at the same database as the account binding.
 * Every operation except DailyEntry first asks the schema probe for the exchange schema flavor,
 * and that flavor decides which table and stream name apply. The ID comes from a single scalar
 * query.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Cyrilia.WhatsApp.Application.Accounts;
using Cyrilia.WhatsApp.Application.Integration;
using Cyrilia.WhatsApp.Application.Ports;

namespace Cyrilia.WhatsApp.Infrastructure.Exchange.Accounts;
public sealed class AccountOperationActivationSource(
    ISqlConnectionFactory factory, IExchangeSchemaProbe? schemaProbe = null) : IAccountOperationActivationSource
{
    public async Task<AccountOperationBoundary> ReadBoundaryAsync(
        AccountBindingStamp binding,
        string operationCode,
        CancellationToken cancellationToken)
    {
        // Flavor stays null for DailyEntry, whose switch arm has no flavor guard, so that path
        // runs even when no probe is supplied.
        ExchangeSchemaFlavor? flavor = null;
        if (operationCode != "DailyEntry")
        {
            if (schemaProbe is null)
            {
                throw new InvalidOperationException("SOURCE_BOUNDARY_UNAVAILABLE");
            }

            var schema = await schemaProbe.ProbeAsync(cancellationToken).ConfigureAwait(false);
            // Passes only when the probe reports a compatible schema with a non-null flavor; a
            // compatible schema without a flavor still throws.
            if (schema is not { IsCompatible: true, SchemaFlavor: { } resolved })
            {
                throw new InvalidOperationException("SOURCE_BOUNDARY_UNAVAILABLE");
            }

            flavor = resolved;
        }
        using var connection = await factory.OpenAsync(cancellationToken).ConfigureAwait(false);
        var sourceIdentity = AccountSourceIdentity.Derive(
            connection.DataSource, connection.Database, "dbo.tblAccounts");
        // The derived identity and the bound identity are compared case-insensitively, but the
        // schema name must match exactly.
        if (!sourceIdentity.Equals(binding.SourceIdentity, StringComparison.OrdinalIgnoreCase)
            || binding.SourceSchema != "dbo.tblAccounts")
        {
            throw new InvalidOperationException("ACCOUNT_SOURCE_MISMATCH");
        }
        // Arms match on the code and the flavor together, so a code whose flavor has no arm
        // throws; for example, IncomingTransferToAccount under Companies falls to the default. The
        // four Exchange streams all read the same table.
        var (stream, sql) = operationCode switch
        {
            "TransferOutgoing" when flavor == ExchangeSchemaFlavor.Companies => (
                "TransfersReceiving:1", "SELECT ISNULL(MAX(ID), 0) FROM dbo.tblIncomingTransfers;"),
            "TransferDisbursed" when flavor == ExchangeSchemaFlavor.Companies => (
                "TransfersDelivering:1", "SELECT ISNULL(MAX(ID), 0) FROM dbo.tblOutgoingTransfers;"),
            "TransferOutgoing" when flavor == ExchangeSchemaFlavor.Exchange => (
                "TransfersReceiving:2", "SELECT ISNULL(MAX(ID), 0) FROM dbo.tblTransfers;"),
            "TransferDisbursed" when flavor == ExchangeSchemaFlavor.Exchange => (
                "TransfersDelivering:2", "SELECT ISNULL(MAX(ID), 0) FROM dbo.tblTransfers;"),
            "IncomingTransferToAccount" when flavor == ExchangeSchemaFlavor.Exchange => (
                "TransfersIncoming:2", "SELECT ISNULL(MAX(ID), 0) FROM dbo.tblTransfers;"),
            "AccountSettledTransfer" when flavor == ExchangeSchemaFlavor.Exchange => (
                "TransfersExchangers:2", "SELECT ISNULL(MAX(ID), 0) FROM dbo.tblTransfers;"),
            "DailyEntry" => ("DailyEntry", "SELECT ISNULL(MAX(ID), 0) FROM dbo.tblEntriesDetails;"),
            _ => throw new InvalidOperationException("SOURCE_BOUNDARY_UNSUPPORTED"),
        };
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = 30;
        // ISNULL turns an empty table into 0, so the conversion never receives a database null.
        var high = Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
        return new AccountOperationBoundary(stream, high, 0);
    }
}
